/*
 * Builds a clsConnectionCredential from COMM_DataSource, joined with COMM_Database when a database
 * is asked for. Both public methods run one query and pass its first row to LoadConnectionCred.
 */
using System;
using System.Data;
using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    /// <summary>
    /// Connection credentials of the platform's data sources and databases (COMM_DataSource, COMM_Database)
    /// </summary>
    public class clsResourceProvider
    {
        private clsDataAccessOpr _CurDataProvider = null;

        public clsResourceProvider(clsDataAccessOpr dataProvider)
        {
            _CurDataProvider = dataProvider;
        }

        public clsConnectionCredential GetConnectionCredForDatabase(string databaseID, enuAccountCategory accountCategory, enuDataAccessLevel accessLevel)
        {
            // The join puts the server account and the database ID and name into one row.
            return LoadConnectionCred(string.Format(
                "SELECT s.*, d.DatabaseID, d.DatabaseName FROM COMM_Database d JOIN COMM_DataSource s ON s.DataSourceID = d.DataSourceID WHERE d.DatabaseID = {0}",
                clsQuery.ToSQLValue(databaseID)));
        }

        public clsConnectionCredential GetConnectionCredForDataSource(string dataSourceID, enuAccountCategory accountCategory, enuDataAccessLevel accessLevel)
        {
            // Only data-source columns are selected, so DatabaseID and DatabaseName stay unset on
            // the result.
            return LoadConnectionCred(string.Format("SELECT s.* FROM COMM_DataSource s WHERE s.DataSourceID = {0}", clsQuery.ToSQLValue(dataSourceID)));
        }

        private clsConnectionCredential LoadConnectionCred(string sqlScript)
        {
            clsConnectionCredential objCred = new clsConnectionCredential();
            DataTable tblCred = _CurDataProvider.ExecuteTable(sqlScript);
            // No matching row returns an empty credential, not null.
            if (tblCred.Rows.Count > 0)
            {
                DataRow row = tblCred.Rows[0];
                // The stored category text must be an enuDataSourceCategory member name or number,
                // or Enum.Parse throws.
                objCred.DataSourceCategory = (enuDataSourceCategory)Enum.Parse(typeof(enuDataSourceCategory), Convert.ToString(row["DataSourceCategory"]));
                objCred.DataSourceName = Convert.ToString(row["DataSourceName"]);
                // A NULL port becomes 0.
                objCred.ServicePort = row["ServicePort"] == DBNull.Value ? 0 : Convert.ToInt32(row["ServicePort"]);
                objCred.AccountName = Convert.ToString(row["AccountName"]);
                objCred.AccountPwd = Convert.ToString(row["AccountPwd"]);
                // Whether this column is present tells which of the two queries produced the row.
                if (tblCred.Columns.Contains("DatabaseID"))
                {
                    objCred.DatabaseID = Convert.ToString(row["DatabaseID"]);
                    objCred.DatabaseName = Convert.ToString(row["DatabaseName"]);
                }
            }
            return objCred;
        }
    }
}
