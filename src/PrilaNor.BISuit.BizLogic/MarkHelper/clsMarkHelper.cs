/*
 * Text helpers for choosing files and filling templates. clsFileNameMatcher turns wildcard filters
 * into anchored case-insensitive regexes. clsMarkHelper finds {{Field}} or {{Field|…}}
 * placeholders and replaces each with the string value of the same-named column of a DataRow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaNor.BISuit.BizLogic.MarkHelper
{
    /// <summary>
    /// File name filters such as "*.csv;*.txt" (empty: every file)
    /// </summary>
    public class clsFileNameMatcher
    {
        private List<Regex> _patterns = new List<Regex>();

        public clsFileNameMatcher(string fileNameFilter)
        {
            // Semicolons, commas and pipes all separate filters. A null or empty filter leaves no
            // pattern, which IsScope treats as match-all.
            foreach (string filter in (fileNameFilter ?? string.Empty).Split(new char[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Example: "*.csv" is escaped with \* and \. and becomes ^.*\.csv$, matching
                    // Data.CSV but not data.csv.bak.
                    _patterns.Add(new Regex("^" + Regex.Escape(filter.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
                }
            }
        }

        public bool IsScope(string fileName)
        {
            return _patterns.Count == 0 || _patterns.Any(p => p.IsMatch(fileName));
        }
    }

    public class clsFieldPlaceHolder
    {
        public string mFieldName = string.Empty;
        public string mPlaceHolder = string.Empty;
    }

    /// <summary>
    /// Field placeholders {{FieldName}} in a text, filled from a data row
    /// </summary>
    public class clsMarkHelper
    {
        public static List<clsFieldPlaceHolder> PickUpFieldPlacerList(string content, bool isDistinct)
        {
            List<clsFieldPlaceHolder> fieldList = new List<clsFieldPlaceHolder>();
            // Group 1 is the trimmed name, and an optional |suffix is kept only in mPlaceHolder:
            // "{{ Amount | N2 }}" gives name Amount with the whole text as placeholder.
            foreach (Match match in Regex.Matches(content ?? string.Empty, @"\{\{\s*([^{}|]+?)\s*(\|[^{}]*)?\}\}"))
            {
                // With isDistinct only the first placeholder of a name is kept, so {{A}} followed
                // by {{A|x}} yields a single entry.
                if (!isDistinct || !fieldList.Any(f => f.mFieldName == match.Groups[1].Value))
                {
                    fieldList.Add(new clsFieldPlaceHolder { mFieldName = match.Groups[1].Value, mPlaceHolder = match.Value });
                }
            }
            return fieldList;
        }

        public static string PickUpFiledValue(string fieldName, DataRow row)
        {
            // A placeholder naming a column absent from the row throws; a DBNull value becomes an
            // empty string.
            if (!row.Table.Columns.Contains(fieldName))
            {
                throw new Exception("The field can't be found in the data: " + fieldName);
            }
            return Convert.ToString(row[fieldName]);
        }

        public static string FillFieldPlaceHolders(string content, DataRow row)
        {
            foreach (clsFieldPlaceHolder field in PickUpFieldPlacerList(content, false))
            {
                // Replace swaps every occurrence of that placeholder text for the raw value, so a
                // |suffix has no effect on formatting: "Total {{Amount|N2}}" becomes "Total " plus
                // the value's plain string.
                content = content.Replace(field.mPlaceHolder, PickUpFiledValue(field.mFieldName, row));
            }
            return content;
        }
    }
}
