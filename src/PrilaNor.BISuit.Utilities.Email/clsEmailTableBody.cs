/*
 * Expands the first row template of a table body once per row of a DataTable. Field placeholders
 * in the row are found by PickupRowFldItems, which swaps each for its item key. ToString checks
 * every field against the table columns and fills the keys row by row with formatted values. An
 * optional row-number marker is replaced by a 1-based counter. Text around the row template is
 * kept as it stands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

namespace PrilaNor.BISuit.Utilities.Email
{
    public class clsEmailTableBody : clsEmailBasicParser
    {
        private DataTable _tblData = null;
        private string _mailBodyContentScript = string.Empty;
        private string _bodyRowScript = string.Empty;
        public clsEmailTableBody(string mailBodyContent, DataTable tblData)
        {
            _mailBodyContentScript = mailBodyContent;
            _tblData = tblData;
        }
        /// <summary>
        /// _tblData must not be null, and every placeholder field must be a column in it, or an
        /// exception is thrown. An empty table leaves only the text around the row template.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            int _iStart = 0;
            int _iEnd = 0;
            bool hasID = false;

            string sRowTemplate = PickupSegement(_mailBodyContentScript, ConstEmailDef.Table_Tr, 0,true,out _iStart,out _iEnd);
            // No row template means the body text is returned unchanged, with no data lookup.
            if (_iStart < 0)
            {
                return _mailBodyContentScript;
            }
            if (sRowTemplate.IndexOf(ConstEmailDef.ROW_ID) > -1)
            {
                hasID = true;
            }

            sb.Append(_mailBodyContentScript.Substring(0, _iStart));

            // Replaces sRowTemplate with the keyed version so placeholders can be filled by plain
            // string replacement for each row.
            List<typBasicCellItem> arCells = PickupRowFldItems(sRowTemplate,out sRowTemplate);

            foreach (typBasicCellItem item in arCells)
            {
                if (_tblData.Columns.Contains(item.mFldName))
                {
                    // Stores the column type's full name, such as "System.Int32", for the item's
                    // numeric and date checks.
                    item.mFldDataType = _tblData.Columns[item.mFldName].DataType.ToString();
                }
                else
                {
                    throw new Exception("The defined raw data filed can't be found:" + item.mFldName);
                }
            }

            int iRowIndex = 1;
            foreach (DataRow drRaw in _tblData.Rows)
            {
                string sTempRow = sRowTemplate;
                foreach (typBasicCellItem item in arCells)
                {
                    if (drRaw[item.mFldName] == DBNull.Value)
                    {
                        // A null cell becomes empty text; the replace below then finds no key and
                        // changes nothing.
                        sTempRow = sTempRow.Replace(item.mKeyID, string.Empty);
                    }
                    else if (item.IsNumeric())
                    {
                        item._dValue = Convert.ToDouble(drRaw[item.mFldName]);
                    }
                    else if(item.IsDateTime())
                    {
                        item._dtValue = Convert.ToDateTime(drRaw[item.mFldName]);
                    }
                    else
                    {
                        item._sValue = Convert.ToString(drRaw[item.mFldName]);
                    }
                    sTempRow = sTempRow.Replace(item.mKeyID, item.ToString());
                }

                if (hasID)
                {
                    // Row numbers start at 1, so the third data row gets "3".
                    sTempRow = sTempRow.Replace(ConstEmailDef.ROW_ID, iRowIndex.ToString());
                }

                sb.Append(sTempRow);

                iRowIndex++;
            }

            // Only the first row template is expanded; any later row segments stay in this
            // trailing text as written.
            sb.Append(_mailBodyContentScript.Substring(_iEnd + 1));

            return sb.ToString();
        }

        /// <summary>
        /// Returns one item per non-blank placeholder, in the order they appear. updateRowTemplate
        /// is the template with each placeholder replaced by that item's key.
        /// </summary>
        private List<typBasicCellItem> PickupRowFldItems(string rowTemplate,out string updateRowTemplate)
        {
            updateRowTemplate = string.Empty;
            List<typBasicCellItem> keyList = new List<typBasicCellItem>();
            int iStart = 0;
            int iEnd = 0;

            do
            {
                iStart = rowTemplate.IndexOf(ConstEmailDef.Var_Pre, iStart);
                if (iStart > -1)
                {
                    iEnd = rowTemplate.IndexOf(ConstEmailDef.Var_Finl, iStart + 1);
                    if (iStart > -1 && iEnd > iStart)
                    {
                        // The inner text is split on '|': "Amount|N2" gives field name Amount and
                        // output format N2, and parts after the second are ignored.
                        string sItemContent = rowTemplate.Substring(iStart + ConstEmailDef.Var_Pre.Length, iEnd - iStart - ConstEmailDef.Var_Pre.Length);
                        if (!string.IsNullOrWhiteSpace(sItemContent))
                        {

                            typBasicCellItem item = new typBasicCellItem();

                            // Positions refer to the template as it stood when this placeholder
                            // was found, after earlier substitutions.
                            item.mStartPosition = iStart;
                            item.mEndPosition = iEnd + ConstEmailDef.Var_Finl.Length;
                            string[] fldInfo = sItemContent.Split(new char[] { '|' });
                            if(fldInfo != null && fldInfo.Length > 0)
                            {
                                item.mFldName = fldInfo[0];
                                if (fldInfo.Length > 1)
                                {
                                    item.mDataOutputFormat = fldInfo[1];
                                }
                            }
                            keyList.Add(item);
                            rowTemplate = rowTemplate.Substring(0, item.mStartPosition) + item.mKeyID + rowTemplate.Substring(item.mEndPosition);
                            // Scanning restarts from the beginning of the rewritten template; this
                            // ends only because each substituted key no longer contains a Var_Pre
                            // mark.
                            iStart = 0;
                        }
                        else
                        {
                            // A blank placeholder is left as text and the search resumes at its
                            // closing mark.
                            iStart = iEnd;
                        }

                    }
                    else
                    {
                        // An opening mark with no closing mark after it ends the scan.
                        iStart = -1;
                    }
                }
            }
            while (iStart > -1);
            updateRowTemplate = rowTemplate;
            return keyList;
        }
    }
}
