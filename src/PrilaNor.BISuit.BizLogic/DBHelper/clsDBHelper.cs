/*
 * MySQL-syntax server helpers that work through a copy of a credential without a database name, so
 * they can look for or drop a database that may not exist.
 */
using System;
using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.BizLogic.DBHelper
{
    public class clsDBHelper
    {
        public static bool CheckDatabaseExisting(clsConnectionCredential connCred, string databaseName)
        {
            // Connecting without a default database lets the check run when the named database is
            // absent.
            clsConnectionCredential serverCred = GetServerCred(connCred);
            object objCount = new clsDataAccessOpr(serverCred.GetConnectionString()).ExecuteScalar(string.Format(
                "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = {0}", clsQuery.ToSQLValue(databaseName)));
            // Any count above 0 in information_schema.SCHEMATA means the database exists.
            return Convert.ToInt32(objCount) > 0;
        }

        public static bool DeleteDBInstance(clsConnectionCredential connCred, ref string result)
        {
            try
            {
                // IF EXISTS lets a missing database succeed. On success result is emptied and true
                // returned; any exception puts its message in result and returns false.
                new clsDataAccessOpr(GetServerCred(connCred).GetConnectionString()).ExecuteNonQuery(
                    string.Format("DROP DATABASE IF EXISTS `{0}`", connCred.DatabaseName));
                result = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The same server and account without a default database
        /// </summary>
        public static clsConnectionCredential GetServerCred(clsConnectionCredential connCred)
        {
            return new clsConnectionCredential
            {
                DataSourceCategory = connCred.DataSourceCategory,
                DataSourceName = connCred.DataSourceName,
                ServicePort = connCred.ServicePort,
                AccountName = connCred.AccountName,
                AccountPwd = connCred.AccountPwd
            };
        }
    }
}
