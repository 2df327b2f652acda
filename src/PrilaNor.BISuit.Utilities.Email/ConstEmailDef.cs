/*
 * Defines the string constants for the email template (field keys, table tag names, tag and
 * placeholder delimiters, footer function names) and the cell items that gather one value and
 * format it. A template placeholder is replaced by an item's unique key, the item collects data,
 * and then its ToString output takes the key's place. Which ToString branch runs depends on the
 * column type name stored in mFldDataType.
 */
namespace PrilaNor.BISuit.Utilities.Email
{
    public class ConstEmailDef
    {
        public ConstEmailDef()
        {

        }

        /// <summary>
        /// Keys for the mail's header parts and body.
        /// </summary>
        public const string Subject = "subject";
        public const string From = "mailFrom";
        public const string To = "mailTo";
        public const string Cc = "mailCC";
        public const string Bcc = "mailBCC";
        public const string Priority = "priority";
        public const string Body = "mailBody";

        /// <summary>
        /// Tag names used when the template's HTML table is split into parts and rows.
        /// </summary>
        public const string Table = "table";
        public const string TableHead = "thead";
        public const string TableFoot = "tfoot";
        public const string TableBody = "tbody";
        public const string Table_Tr = "tr";
        public const string Table_Td = "td";

        /// <summary>
        /// The opening form has no closing '&gt;', so attributes may follow the tag name:
        /// formatting with "SUM" gives "&lt;SUM", which also matches "&lt;SUM {{Amount}}&gt;".
        /// </summary>
        public const string Node_Pre = "<{0}";
        public const string Node_Finl = "</{0}>";

        public const string Mark_Left = "<";
        public const string Mark_Right = ">";
        public const string Mark_RClose = "/>";

        /// <summary>
        /// Field placeholder delimiters. They are searched for with IndexOf and never passed as a
        /// format string, so the doubled braces are literal text.
        /// </summary>
        public const string Var_Pre = "{{";
        public const string Var_Finl = "}}";

        /// <summary>
        /// Footer function tag names. They are matched exactly and case-sensitively against
        /// mFunType.
        /// </summary>
        public const string GT_SUM = "SUM";
        public const string GT_COUNT = "COUNT";
        public const string GT_MAX = "MAX";
        public const string GT_MIN = "MIN";
        public const string GT_AVG = "AVG";

        public const string ROW_ID = "$ID$";
    }
    /// <summary>
    /// Holds one field reference taken from the template, its position in the template, its output
    /// format, and a value slot for each kind of type.
    /// </summary>
    public class typBasicCellItem
    {
        public string mKeyID { get; set; }
        /// <summary>
        /// Character range of the whole tag in the script it was found in; the end lies just past
        /// the closing tag.
        /// </summary>
        public int mStartPosition = 0;
        public int mEndPosition = 0;
        public string mFldName = string.Empty;
        public string mFldDataType = string.Empty;
        public string mDataOutputFormat = string.Empty;
        public string mScriptContent = string.Empty;
        /// <summary>
        /// Only one of these three slots is read, chosen by IsNumeric and IsDateTime.
        /// </summary>
        public double _dValue = 0;
        public System.DateTime _dtValue = System.DateTime.MinValue;
        public string _sValue = string.Empty;

        public typBasicCellItem()
        {
            // Builds a key of the form "$" + 32 hex digits + "$" from a new GUID with its dashes
            // removed, so placeholders are unlikely to clash with template text.
            this.mKeyID = string.Format("${0}$", System.Guid.NewGuid().ToString().Replace("-", string.Empty));
        }

        /// <summary>
        /// mFldDataType holds a DataColumn's DataType.ToString(), for example "System.Double". Only
        /// Int32, Decimal, Double and Int64 count as numeric; any other type uses the string slot.
        /// </summary>
        public bool IsNumeric()
        {
            return string.Equals(mFldDataType, "System.Int32", System.StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(mFldDataType, "System.Decimal", System.StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(mFldDataType, "System.Double", System.StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(mFldDataType, "system.int64", System.StringComparison.CurrentCultureIgnoreCase);
        }

        public bool IsDateTime()
        {
            return string.Equals(mFldDataType, "system.timespan", System.StringComparison.CurrentCultureIgnoreCase) || 
                string.Equals(mFldDataType, "system.datetime", System.StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The format text is placed inside "{0:...}", so mDataOutputFormat "N2" with _dValue
        /// 1234.5 gives "1,234.50" under a culture that uses ',' for thousands. A date still equal
        /// to MinValue counts as never set and gives an empty string.
        /// </summary>
        public override string ToString()
        {
            if (IsNumeric())
                return string.Format("{0:" + this.mDataOutputFormat + "}", _dValue);
            else if(IsDateTime())
            {
                if (_dtValue == System.DateTime.MinValue)
                    return string.Empty;
                else
                    return string.Format("{0:" + this.mDataOutputFormat + "}", _dtValue);
            }
            else
                return string.Format("{0:" + this.mDataOutputFormat + "}", _sValue);
        }
    }

    /// <summary>
    /// A footer cell that applies a function to a column. _iCount counts the rows that took part in
    /// that function.
    /// </summary>
    public class typFootFunCellItem : typBasicCellItem
    {
        public int _iCount = 0;
        public string mFunType = string.Empty;
        public typFootFunCellItem()
        {

        }
        /// <summary>
        /// AVG divides the running total by _iCount, so a total of 30 over 4 rows prints 7.5. COUNT
        /// prints only the count. MAX and MIN print whichever slot matches the type. SUM prints the
        /// total.
        /// </summary>
        public override string ToString()
        {
            switch(this.mFunType)
            {
                case ConstEmailDef.GT_AVG:
                    return string.Format("{0:" + this.mDataOutputFormat + "}", _dValue/_iCount);
                case ConstEmailDef.GT_COUNT:
                    return string.Format("{0:" + this.mDataOutputFormat + "}", _iCount);
                case ConstEmailDef.GT_MAX:
                    if(IsNumeric())
                        return string.Format("{0:" + this.mDataOutputFormat + "}", _dValue);
                    else
                    {
                        if (IsDateTime())
                        {
                            if (_dtValue == System.DateTime.MinValue)
                                return string.Empty;
                            else
                                return string.Format("{0:" + this.mDataOutputFormat + "}", _dtValue);
                        }
                        else
                            return string.Format("{0:" + this.mDataOutputFormat + "}", _sValue);   
                    }
                case ConstEmailDef.GT_MIN:
                    if (IsNumeric())
                        return string.Format("{0:" + this.mDataOutputFormat + "}", _dValue);
                    else
                    {
                        if (IsDateTime())
                        {
                            if (_dtValue == System.DateTime.MinValue)
                                return string.Empty;
                            else
                                return string.Format("{0:" + this.mDataOutputFormat + "}", _dtValue);
                        }
                        else
                            return string.Format("{0:" + this.mDataOutputFormat + "}", _sValue);
                    }
                case ConstEmailDef.GT_SUM:
                    return string.Format("{0:" + this.mDataOutputFormat + "}", _dValue);
                default:
                    return base.ToString();
            }
        }

        
    }
}
