/*
 * Renders a table footer template. Each footer row is taken out, and every AVG, SUM, COUNT, MAX or
 * MIN tag in it becomes a cell item with a unique key. The values are computed over every row of
 * the DataTable, and each key is then replaced by its formatted result. Text before the first row
 * is copied first, the rendered rows follow, and whatever template text is left goes last.
 * ToString consumes _mailFootContentScript, so a second call on the same instance starts from the
 * already reduced script.
 */
using System.Data;
using System.Linq;

namespace PrilaNor.BISuit.Utilities.Email
{
    /// <summary>
    /// _footRowScript is working state shared between loop passes; it holds the row's markup and
    /// then its rendered text.
    /// </summary>
    public class clsEmailTableFoot : clsEmailBasicParser
    {
        DataTable _tblData;
        string _mailFootContentScript = string.Empty;
        string _footRowScript = string.Empty;
        public clsEmailTableFoot(string mailFootContent, DataTable tblData)
        {
            this._mailFootContentScript = mailFootContent;
            this._tblData = tblData;
        }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            int iPos = 0;
            int iFootTagLength = 0;
            // Marks that the text before the first footer row has not yet been written.
            bool flgFound = true;
            do
            {
                // The search always starts at offset 0, because rows already handled have been
                // removed from the script.
                _footRowScript = PickupSegement(_mailFootContentScript, ConstEmailDef.Table_Tr,
                    0, true, out iPos, out iFootTagLength);
                if (!string.IsNullOrWhiteSpace(_footRowScript) && flgFound)
                {
                    // Only on the first row is the text before iPos copied out and cut off. Text
                    // that sits between later rows stays in the script and is written after all
                    // rows.
                    builder.Append(_mailFootContentScript.Substring(0, iPos));
                    _mailFootContentScript = _mailFootContentScript.Substring(iPos);
                    flgFound = false;
                }

                if (!string.IsNullOrWhiteSpace(_footRowScript))
                {
                    // Replace removes every occurrence of this row's markup, so rows with
                    // identical markup are rendered once.
                    _mailFootContentScript = _mailFootContentScript.Replace(_footRowScript, string.Empty);
                    // Each call swaps its tags for key strings and returns the changed row.
                    // Chaining through _footRowScript means each later search sees the keys
                    // instead of tags already handled.
                    var avgItems = PickupFootFunItems(_footRowScript, ConstEmailDef.GT_AVG, out _footRowScript);
                    var sumItems = PickupFootFunItems(_footRowScript, ConstEmailDef.GT_SUM, out _footRowScript);
                    var cntItems = PickupFootFunItems(_footRowScript, ConstEmailDef.GT_COUNT, out _footRowScript);
                    var maxItems = PickupFootFunItems(_footRowScript, ConstEmailDef.GT_MAX, out _footRowScript);
                    var minItems = PickupFootFunItems(_footRowScript, ConstEmailDef.GT_MIN, out _footRowScript);
                    System.Collections.Generic.List<typFootFunCellItem> tfItems =
                        new System.Collections.Generic.List<typFootFunCellItem>();
                    tfItems = tfItems.Concat(avgItems).ToList();
                    tfItems = tfItems.Concat(sumItems).ToList();
                    tfItems = tfItems.Concat(cntItems).ToList();
                    tfItems = tfItems.Concat(maxItems).ToList();
                    tfItems = tfItems.Concat(minItems).ToList();

                    // Stores the column's type name so IsNumeric and IsDateTime can choose a
                    // branch; a field with no matching column stops rendering with an exception.
                    foreach (var item in tfItems)
                    {
                        if (_tblData.Columns.Contains(item.mFldName))
                            item.mFldDataType = _tblData.Columns[item.mFldName].DataType.ToString();
                        else
                            throw new System.Exception("The defined foot data filed can't be found in data table:" + item.mFldName);
                    }

                    foreach (DataRow row in _tblData.Rows)
                    {
                        foreach (var item in tfItems)
                        {
                            // Null cells are skipped by every function, so COUNT counts only
                            // non-null cells and AVG divides by the number of non-null values.
                            if (row[item.mFldName] == System.DBNull.Value)
                                continue;
                            switch (item.mFunType)
                            {
                                case ConstEmailDef.GT_AVG:
                                    if (item.IsNumeric())
                                    {
                                        item._dValue += System.Convert.ToDouble(row[item.mFldName]);
                                        item._iCount++;
                                    }
                                    break;
                                case ConstEmailDef.GT_MAX:
                                    if (item.IsNumeric())
                                    {
                                        // When _iCount is 0 the first value is taken as is, so a
                                        // column that only has negative values still gets its true
                                        // maximum instead of the starting 0.
                                        if (item._iCount == 0 || System.Convert.ToDouble(row[item.mFldName]) > item._dValue)
                                            item._dValue = System.Convert.ToDouble(row[item.mFldName]);
                                        item._iCount++;
                                    }
                                    else
                                    {
                                        if (item.IsDateTime())
                                        {
                                            // Dates are compared with the starting MinValue, so
                                            // any real date replaces it. Strings use culture-aware
                                            // string.Compare against a starting empty string.
                                            if (System.Convert.ToDateTime(row[item.mFldName]) > item._dtValue)
                                                item._dtValue = System.Convert.ToDateTime(row[item.mFldName]);
                                        }
                                        else
                                        {
                                            if (string.Compare(System.Convert.ToString(row[item.mFldName]), item._sValue) > 0)
                                                item._sValue = System.Convert.ToString(row[item.mFldName]);
                                        }
                                    }
                                    break;
                                case ConstEmailDef.GT_MIN:
                                    if (item.IsNumeric())
                                    {
                                        if (item._iCount == 0 || System.Convert.ToDouble(row[item.mFldName]) < item._dValue)
                                            item._dValue = System.Convert.ToDouble(row[item.mFldName]);
                                        item._iCount++;
                                    }
                                    else
                                    {
                                        if (item.IsDateTime())
                                        {
                                            // MinValue stands for "not yet set", so the first date
                                            // read is taken before comparisons begin.
                                            if (item._dtValue == System.DateTime.MinValue)
                                                item._dtValue = System.Convert.ToDateTime(row[item.mFldName]);
                                            else
                                            {
                                                if (System.Convert.ToDateTime(row[item.mFldName]) < item._dtValue)
                                                    item._dtValue = System.Convert.ToDateTime(row[item.mFldName]);
                                            }
                                        }
                                        else
                                        {
                                            if (item._iCount == 0 || string.Compare(System.Convert.ToString(row[item.mFldName]), item._sValue) < 0)
                                                item._sValue = System.Convert.ToString(row[item.mFldName]);
                                            item._iCount++;
                                        }
                                    }
                                    break;
                                case ConstEmailDef.GT_COUNT:
                                    if (row[item.mFldName] != System.DBNull.Value && row[item.mFldName] != null)
                                        item._iCount++;
                                    break;
                                case ConstEmailDef.GT_SUM:
                                    if (item.IsNumeric())
                                    {
                                        item._iCount++;
                                        item._dValue += System.Convert.ToDouble(row[item.mFldName]);
                                    }
                                    break;
                                default:
                                    throw new System.Exception("Not supported function:" + item.mFunType);
                            }
                        }
                    }

                    // Puts the formatted results back in place of the keys that PickupFootFunItems
                    // inserted.
                    foreach (var item in tfItems)
                    {
                        _footRowScript = _footRowScript.Replace(item.mKeyID, item.ToString());
                    }

                    builder.Append(_footRowScript);
                }
            } while (!string.IsNullOrWhiteSpace(_footRowScript));

            // Appends the template text that was left after every row was removed, such as the
            // closing tags.
            builder.Append(_mailFootContentScript);
            return builder.ToString();
        }

        /// <summary>
        /// Finds each "&lt;mark ...&gt;...&lt;/mark&gt;" element in the script, makes an item from
        /// its {{field|format}} placeholder, and replaces the whole element, inner text included,
        /// with the item's key. The changed script is returned through updatedFunScript.
        /// </summary>
        public System.Collections.Generic.List<typFootFunCellItem> PickupFootFunItems(string functionScript, string funMark, out string updatedFunScript)
        {
            System.Collections.Generic.List<typFootFunCellItem> itms = new System.Collections.Generic.List<typFootFunCellItem>();
            int iStartPos = 0;
            int iEndPos = 0;
            int iMarkEndPos = 0;
            do
            {
                // The loop ends when IndexOf returns -1. After a replacement the search starts
                // again from 0, because the offsets have shifted.
                iStartPos = functionScript.IndexOf(string.Format(ConstEmailDef.Node_Pre, funMark), iStartPos);
                if (iStartPos > -1)
                {
                    // The first '>' after the opening tag ends it. The closing tag is then
                    // searched for after that point.
                    iEndPos = functionScript.IndexOf(ConstEmailDef.Mark_Right, iStartPos + 1);
                    iMarkEndPos = iEndPos > -1 ? functionScript.IndexOf(string.Format(ConstEmailDef.Node_Finl, funMark), iEndPos) : -1;
                    if (iStartPos > -1 && iEndPos > iStartPos && iMarkEndPos > iEndPos)
                    {
                        typFootFunCellItem item = new typFootFunCellItem();
                        item.mStartPosition = iStartPos;
                        item.mEndPosition = iMarkEndPos + string.Format(ConstEmailDef.Node_Finl, funMark).Length;
                        // Takes the text between the tag name and '>'. For "<SUM {{Amount|N2}}>"
                        // at offset 0, it starts at 4 with length 18-0-1-3=14, and trimming gives
                        // "{{Amount|N2}}".
                        string rowContent = functionScript.Substring(iStartPos + 1 + funMark.Length, iEndPos - iStartPos - 1 - funMark.Length).Trim();
                        if (!string.IsNullOrWhiteSpace(rowContent))
                        {
                            item.mFunType = funMark;
                            var allValueFields = PickUpFootField(rowContent);
                            if (!string.IsNullOrWhiteSpace(allValueFields))
                            {
                                // "Amount|N2" splits into the field name "Amount" and the format
                                // "N2"; without a '|', the format stays empty.
                                var valueItems = allValueFields.Split(new char[] { '|' });
                                if (valueItems != null && valueItems.Length > 0)
                                {
                                    item.mFldName = valueItems[0];
                                    if (valueItems.Length > 1)
                                        item.mDataOutputFormat = valueItems[1];
                                }
                            }
                            else
                            {
                                throw new System.Exception("No specific field choosed for:" + item.mFunType);
                            }
                        }
                        itms.Add(item);
                        // Cuts from mStartPosition to mEndPosition, just past the closing tag, and
                        // puts the key in its place.
                        functionScript = functionScript.Substring(0, item.mStartPosition) + item.mKeyID + functionScript.Substring(item.mEndPosition);
                        iStartPos = 0;
                    }
                    else
                        iStartPos++;
                }
            } while (iStartPos > -1);

            updatedFunScript = functionScript;
            return itms;
        }
        /// <summary>
        /// Returns the text between the first "{{" and the next "}}" in the tag. If there is no
        /// such pair, or the input is blank, it returns an empty string.
        /// </summary>
        public string PickUpFootField(string fieldComponent)
        {
            int iStartPos = 0;
            int iEndPos = 0;
            string strVariableContent = string.Empty;
            if (!string.IsNullOrWhiteSpace(fieldComponent))
            {
                iStartPos = fieldComponent.IndexOf(ConstEmailDef.Var_Pre, iStartPos);
                if (iStartPos > -1)
                {
                    iEndPos = fieldComponent.IndexOf(ConstEmailDef.Var_Finl, iStartPos);
                    if (iStartPos > -1 && iEndPos > iStartPos)
                    {
                        strVariableContent = fieldComponent.Substring(iStartPos + ConstEmailDef.Var_Pre.Length,
                            iEndPos - iStartPos - ConstEmailDef.Var_Pre.Length);
                    }
                }
            }
            return strVariableContent;
        }
    }
}
