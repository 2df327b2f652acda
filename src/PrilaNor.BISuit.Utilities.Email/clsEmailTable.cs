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
            sb.Append(string.Format("<{0}>","table"));
            clsEmailTableHead objEmailHead = new clsEmailTableHead(PickupSegement(_mailTableContent, "thead", 0,false),_tblData);
            sb.Append(objEmailHead.ToString());
            clsEmailTableBody objEmailBody = new clsEmailTableBody(PickupSegement(_mailTableContent, "tbody", 0,false),_tblData);
            sb.Append(objEmailBody.ToString());
            clsEmailTableFood objEmailFood = new clsEmailTableFood(PickupSegement(_mailTableContent, "tfoot", 0,false),_tblData);
            sb.Append(objEmailFood.ToString());
            sb.Append(string.Format("</{0}>","table"));
            return sb.ToString();
        }
    }
}
