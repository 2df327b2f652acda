/*
 * Turns an email template into its final HTML body. ToString wraps a template that has no Body
 * marks in a Body segment, then extracts that segment through PickupSegement. Because the mark is
 * Body, the overridden ParseContentByData then replaces every table segment with a clsEmailTable
 * rendering built from the same DataTable. The header accessors return raw segments of the
 * template.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;

namespace PrilaNor.BISuit.Utilities.Email
{
    public class clsEmailParser: clsEmailBasicParser
    {
        /// <summary>
        /// Row source passed unchanged to every clsEmailTable built from this body.
        /// </summary>
        protected DataTable _tblDataContent = null;
        private string _mailTemplateContent = string.Empty;
        public clsEmailParser(string mailTemplateContent, DataTable tblData)
        {
            _mailTemplateContent = mailTemplateContent;
            _tblDataContent = tblData;
        }

        /// <summary>
        /// Each header accessor returns the inner text of its segment from the start of the
        /// template, or empty when absent.
        /// </summary>
        public string mSubject()
        {
            return PickupSegement(_mailTemplateContent, ConstEmailDef.Subject, 0,false);
        }

        public string mFrom()
        {
            return PickupSegement(_mailTemplateContent, ConstEmailDef.From, 0, false);
        }

        public string mTo()
        {
            return PickupSegement(_mailTemplateContent, ConstEmailDef.To, 0, false);
        }
        public string mCc()
        {
            return PickupSegement(_mailTemplateContent, ConstEmailDef.Cc, 0, false);
        }
        public string mBcc()
        {
            return PickupSegement(_mailTemplateContent, ConstEmailDef.Bcc, 0, false);
        }
        public string mPriority()
        {
            return PickupSegement(_mailTemplateContent, ConstEmailDef.Priority, 0, false);
        }

        public override string ToString()
        {
            string sMailBodyContent = string.Empty;
            if (!string.IsNullOrWhiteSpace(_mailTemplateContent))
            {
                // Wrapping makes a plain template count as the whole body. The field itself is
                // changed, so later calls see the wrapped template.
                if (_mailTemplateContent.IndexOf(ConstEmailDef.Body) == -1)
                {
                    _mailTemplateContent = string.Format("<{0}>", ConstEmailDef.Body) + _mailTemplateContent + string.Format(ConstEmailDef.Node_Finl, ConstEmailDef.Body);
                }
                int iStart = 0;
                int iEnd = 0;
                sMailBodyContent = PickupSegement(_mailTemplateContent, ConstEmailDef.Body, 0,false,out iStart,out iEnd);
            }
            return sMailBodyContent;
        }

        /// <summary>
        /// Output is built in order: text before a table, the rendered table, then the search
        /// repeats on the rest.
        /// </summary>
        protected override string ParseContentByData(string mailBodyContent)
        {
            int iStart = 0;
            int iEnd = 0;

            StringBuilder sb = new StringBuilder();

            string sMailBodyContent = string.Empty;
            sMailBodyContent = mailBodyContent;

            // Example: "A T1 B T2 C" appends A and T1's rendering, then B and T2's, and the last
            // pass finds nothing, so iStart becomes -1 and C is appended after the loop.
            do
            {
                string sTableContent = PickupSegement(sMailBodyContent, ConstEmailDef.Table, 0, true,out iStart,out iEnd);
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
