using System;
using System.Linq;
using System.Text;
using System.Data;

namespace PrilaNor.BISuit.Utilities.Email
{
    public class clsEmailParser: clsEmailBasicParser
    {
        protected DataTable _tblDataContent = null;
        private string _mailTemplateContent = string.Empty;
        public clsEmailParser(string mailTemplateContent, DataTable tblData)
        {
            _mailTemplateContent = mailTemplateContent;
            _tblDataContent = tblData;
        }

        public string mSubject()
        {
            return PickupSegement(_mailTemplateContent, "subject", 0,false);
        }

        public string mFrom()
        {
            return PickupSegement(_mailTemplateContent, "mailFrom", 0, false);
        }

        public string mTo()
        {
            return PickupSegement(_mailTemplateContent, "mailTo", 0, false);
        }
        public string mCc()
        {
            return PickupSegement(_mailTemplateContent, "mailCC", 0, false);
        }
        public string mBcc()
        {
            return PickupSegement(_mailTemplateContent, "mailBCC", 0, false);
        }
        public string mPriority()
        {
            return PickupSegement(_mailTemplateContent, "priority", 0, false);
        }

        public override string ToString()
        {
            string sMailBodyContent = string.Empty;
            if (!string.IsNullOrWhiteSpace(_mailTemplateContent))
            {
                if (_mailTemplateContent.IndexOf("mailBody") == -1)
                {
                    _mailTemplateContent = string.Format("<{0}>","mailBody") + _mailTemplateContent + string.Format("</{0}>","mailBody");
                }
                int iStart = 0;
                int iEnd = 0;
                sMailBodyContent = PickupSegement(_mailTemplateContent, "mailBody", 0,false,out iStart,out iEnd);
            }
            return sMailBodyContent;
        }

        protected override string ParseContentByData(string mailBodyContent)
        {
            int iStart = 0;
            int iEnd = 0;

            StringBuilder sb = new StringBuilder();

            string sMailBodyContent = string.Empty;
            sMailBodyContent = mailBodyContent;

            do
            {
                string sTableContent = PickupSegement(sMailBodyContent, "table", 0, true,out iStart,out iEnd);
                if (!string.IsNullOrWhiteSpace(sTableContent))
                {
                    sb.Append(sMailBodyContent, 0, iStart);
                    clsEmailTable objEmailTable = new clsEmailTable(sTableContent,_tblDataContent);
                    sb.Append(objEmailTable.ToString());
                    sMailBodyContent = sMailBodyContent.Substring(iEnd + 1);

                }
            }
            while (iStart > -1);

            if (!string.IsNullOrWhiteSpace(sMailBodyContent))
            {
                sb.Append(sMailBodyContent);
            }

            return sb.ToString();
        }
    }
}
