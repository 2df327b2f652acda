/*
 * Renders one table segment as a fresh Table element containing the head, body and foot parts,
 * each built from the inner text of its own segment and the shared DataTable. Only these three
 * parts are kept; anything else inside the original segment, and the original opening tag, are not
 * copied.
 */
using System.Linq;
using System.Text;
using System.Data;

namespace PrilaNor.BISuit.Utilities.Email
{
    public class clsEmailTable : clsEmailBasicParser
    {
        private DataTable _tblData = null;
        private string _mailTableContent = string.Empty;
        public clsEmailTable(string tableContent, DataTable tblData)
        {
            _mailTableContent = tableContent;
            _tblData = tblData;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("<{0}>", ConstEmailDef.Table));
            // A missing part yields an empty string, which is still passed to its renderer.
            clsEmailTableHead objEmailHead = new clsEmailTableHead(PickupSegement(_mailTableContent, ConstEmailDef.TableHead, 0,false),_tblData);
            sb.Append(objEmailHead.ToString());
            clsEmailTableBody objEmailBody = new clsEmailTableBody(PickupSegement(_mailTableContent, ConstEmailDef.TableBody, 0,false),_tblData);
            sb.Append(objEmailBody.ToString());
            clsEmailTableFoot objEmailFoot = new clsEmailTableFoot(PickupSegement(_mailTableContent, ConstEmailDef.TableFoot, 0,false),_tblData);
            sb.Append(objEmailFoot.ToString());
            sb.Append(string.Format(ConstEmailDef.Node_Finl, ConstEmailDef.Table));
            return sb.ToString();
        }
    }
}
