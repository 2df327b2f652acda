/*
 * Extracts a named segment from a marked-up email template. PickupSegement looks for three marks:
 * the opening mark built from ConstEmailDef.Node_Pre, the end of that opening tag at
 * ConstEmailDef.Mark_Right, and the closing mark built from ConstEmailDef.Node_Finl. It returns
 * the text between them, or the text including them. Each non-blank segment is passed through the
 * shared static evtVarParseProvider. A Body segment is then handed to the overridable
 * ParseContentByData, which subclasses use to expand data tables.
 */
using System;

namespace PrilaNor.BISuit.Utilities.Email
{
    public class clsEmailBasicParser
    {
        #region "Delegate Method"
        /// <summary>
        /// Static, so one subscription serves every parser instance; with several subscribers only
        /// the last handler's return value is kept, as with any multicast delegate.
        /// </summary>
        public static event eventEmailContentVariableParseHandler evtVarParseProvider;
        #endregion
        /// <summary>
        /// Overload that drops the segment positions; the out values are discarded.
        /// </summary>
        public string PickupSegement(string contentScript, string segementMark, int startPosition,bool includSegement)
        {
            int iTemp = -1;
            int iTempB = -1;
            return PickupSegement(contentScript, segementMark, startPosition, includSegement, out iTemp, out iTempB);
        }
        /// <summary>
        /// iSegStart and iSegEnd are inclusive indexes of the returned text within contentScript,
        /// or -1 when no complete segment is found at or after startPosition; segementMark must not
        /// be null because it is compared against ConstEmailDef.Body below.
        /// </summary>
        public string PickupSegement(string contentScript, string segementMark, int startPosition, bool includSegement, out int iSegStart, out int iSegEnd)
        {
            iSegStart = -1;
            iSegEnd = -1;

            string sSegemntContent = string.Empty;
            if (!string.IsNullOrWhiteSpace(contentScript))
            {
                int iStartIndex = 0;
                int iMarkFldEnd = 0;
                int iEndIndex = 0;
                iStartIndex = contentScript.IndexOf(string.Format(ConstEmailDef.Node_Pre, segementMark),startPosition);
                if (iStartIndex > -1)
                {
                    iMarkFldEnd = contentScript.IndexOf(ConstEmailDef.Mark_Right, iStartIndex);
                    iEndIndex = contentScript.IndexOf(string.Format(ConstEmailDef.Node_Finl, segementMark), iStartIndex);

                    // The three marks must appear in order, opening mark then its closing bracket
                    // then the closing mark; otherwise the result stays empty and both positions
                    // stay -1.
                    if (iStartIndex > -1 && iMarkFldEnd > iStartIndex && iEndIndex > iMarkFldEnd)
                    {
                        int iContentStart = 0;
                        int iContentEnd = 0;
                        // Example: opening mark at 10, bracket at 15, closing mark at 30 and 8
                        // characters long gives 16..29 (14 characters) without the marks, or
                        // 10..37 (28 characters) with them.
                        if (!includSegement)
                        {
                            iContentStart = iMarkFldEnd + 1;
                            iContentEnd = iEndIndex - 1;
                        }
                        else
                        {
                            iContentStart = iStartIndex;
                            iContentEnd = iEndIndex + string.Format(ConstEmailDef.Node_Finl, segementMark).Length - 1;
                        }
                        sSegemntContent = contentScript.Substring(iContentStart, iContentEnd - iContentStart + 1);
                        iSegStart = iContentStart;
                        iSegEnd = iContentEnd;
                    }
                }
            }

            // Substitution is skipped for a blank segment, but the Body step below still runs on
            // it.
            if (evtVarParseProvider != null && !string.IsNullOrWhiteSpace(sSegemntContent))
            {
                sSegemntContent = evtVarParseProvider(sSegemntContent);
            }

            //if segementMark = mailBody, will go to parse data rows tables
            if (segementMark.Equals(ConstEmailDef.Body, StringComparison.CurrentCultureIgnoreCase))
            {
                sSegemntContent = ParseContentByData(sSegemntContent);
            }

            return sSegemntContent;
        }

        /// <summary>
        /// The base version leaves the body unchanged; clsEmailParser overrides it to expand table
        /// segments.
        /// </summary>
        protected virtual string ParseContentByData(string mailBodyContent)
        {
            return mailBodyContent;
        }

    }
}
