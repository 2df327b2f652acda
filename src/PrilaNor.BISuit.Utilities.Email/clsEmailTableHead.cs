/*
 * Renders the table header by returning the header template unchanged; the DataTable is stored but
 * not read.
 */
using System.Data;

namespace PrilaNor.BISuit.Utilities.Email
{
    public class clsEmailTableHead : clsEmailBasicParser
    {
        DataTable _tblData;
        string _headContentScript = string.Empty;
        public clsEmailTableHead(string headContent, DataTable tblData)
        {
            this._headContentScript = headContent;
            this._tblData = tblData;
        }

        public override string ToString()
        {
            return _headContentScript;
        }
    }
}
