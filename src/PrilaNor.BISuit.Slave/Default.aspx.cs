/*
 * Registers each task category configured for this node with the service registry and writes the
 * outcome into the response as an HTML table. The page reads its host name once, then walks the
 * configuration section's provider entries and calls RegisterHostService for each one. Failures
 * are caught per entry, so one bad entry does not stop the entries after it. Each entry yields one
 * table row, numbered from 1.
 */
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace PrilaNor.BISuit.Slave
{
    public partial class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Registration runs only on the first request; a postback registers nothing and writes
            // no table.
            if (!this.Page.IsPostBack)
            {
                clsServiceBasicDataOpr objOps = new clsServiceBasicDataOpr();
                string _svcHostURL = objOps.GetCurrentHostName();

                int count = 1;
                StringBuilder sbSvcMsg = new StringBuilder();
                sbSvcMsg.AppendLine("<table style='width:100%;'>");
                sbSvcMsg.AppendLine(string.Format("<tr><td colspan=6>{0}</td></tr>", _svcHostURL));
                sbSvcMsg.AppendLine("<tr style='background-color:gray;color:white;'><td>No</td><td>Service Category</td><td>Task Category</td><td>Service URL</td><td>Invoke Method</td><td>Status</td></tr>");


                BISuitServiceDefineSection _section = BISuitServiceDefineSection.GetConfig();
                foreach (TaskCategoryItem _adapterConfig in _section.ServiceProviderConfig)
                {
                    // These are reset for each entry so that a failure on one row does not mark
                    // later rows as failed.
                    bool _registerSuccess = true;
                    string _registerMessage = string.Empty;
                    try
                    {
                        // The invoke URL is the host name and the entry's relative path joined by
                        // a slash; for example, host H and path P give H/P. The table row rebuilds
                        // the same string.
                        objOps.RegisterHostService(_adapterConfig.ServiceCategory, _adapterConfig.TaskCategory, _svcHostURL
                        , string.Format("{0}/{1}", _svcHostURL, _adapterConfig.ServiceInvokeURL),
                        _adapterConfig.InvokeMethod);
                    }
                    catch (Exception ex)
                    {
                        _registerSuccess = false;
                        _registerMessage = ex.Message;
                    }

                    // The status column shows the fixed success text, or otherwise the message of
                    // the exception that registration threw.
                    sbSvcMsg.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td></tr>",
                        count.ToString(), _adapterConfig.ServiceCategory, _adapterConfig.TaskCategory, string.Format("{0}/{1}", _svcHostURL, _adapterConfig.ServiceInvokeURL),
                        _adapterConfig.InvokeMethod, _registerSuccess == true ? "Registerred" : _registerMessage));
                    count++;
                }
                sbSvcMsg.AppendLine("</table>");
                Response.Write(sbSvcMsg.ToString());
            }
        }
    }
}
