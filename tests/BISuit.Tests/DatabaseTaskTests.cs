/*
 * Integration tests that run the database and fetch provider categories end to end against a live
 * MariaDB, through the TestPlatform helpers brought in by the static using. Each test registers
 * data sources, databases, tasks and a case in the platform tables. It then invokes the tasks by
 * category in order and checks each task's status, its log, and the objects or rows it left
 * behind. Names come from NewID, so repeated runs do not collide with earlier ones. The fetch test
 * also writes files into an SFTP account's home folder on the same machine.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static BISuit.Tests.TestPlatform;

namespace BISuit.Tests
{
    public class DatabaseTaskTests
    {
        private static string NewDataTable(string tableName)
        {
            // Registers a table name under DB_PLATFORM and returns its ID for use as a task's
            // destination; the table itself is not created here.
            string tableID = NewID("DT");
            Exec("INSERT INTO COMM_DataTable (DataTableID, DatabaseID, DataTableName) VALUES ({0}, 'DB_PLATFORM', {1})", tableID, tableName);
            return tableID;
        }

        private static void InvokeAll(string caseID, string[] categories, string[] taskIDs, string[] execTaskIDs)
        {
            // The three arrays are parallel and run in order, and later tasks depend on earlier
            // ones. For example, ExecuteMergeTable inserts into the table that
            // CreateDatabaseObject created and reads the Region value that ReviseParameter
            // changed.
            for (int i = 0; i < taskIDs.Length; i++)
            {
                Invoke(categories[i], caseID, execTaskIDs[i], taskIDs[i]);
            }
        }

        [Fact]
        public void DatabaseProvider_EachCategoryLeavesItsResultInMariaDB()
        {
            // wkrDB becomes the case's working database, and grantee becomes a MariaDB account
            // that GrantAccessOperation gives rights to.
            string wkrDB = NewID("wkr_"), objTable = NewID("obj_"), preTable = NewID("pre_"), structTable = NewID("struct_"), grantee = NewID("acc_");
            // DatabaseName equals the ID, so the schema checked below is named wkrDB itself.
            Exec("INSERT INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName) VALUES ({0}, 'DS_MARIADB', {0})", wkrDB);
            Exec("CREATE USER {0}@'localhost' IDENTIFIED BY 'pwd'", grantee);
            // The new account gets its own data source and a database entry on the bisuit schema.
            Exec("INSERT INTO COMM_DataSource VALUES ({0}, '127.0.0.1', 'MariaDB', 3306, {0}, 'pwd')", grantee);
            Exec("INSERT INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName) VALUES ({0}, {0}, 'bisuit')", grantee);
            string[] categories = { "CreateDatabaseInstance", "CreateDatabaseLinkedServer", "CreateDatabaseObject", "PreSQLScript",
                "CreateTableStructure", "GrantAccessOperation", "ReviseParameter", "ExecuteMergeTable" };
            string[] taskIDs =
            {
                NewTask(categories[0]),
                NewTask(categories[1], null, "DB_PLATFORM"),
                NewTask(categories[2], "CREATE TABLE " + objTable + " (Id INT, Name VARCHAR(20))", null, "DB_PLATFORM"),
                NewTask(categories[3], null, null, "DB_PLATFORM"),
                NewTask(categories[4], "SELECT 1 AS Id, 'x' AS Name, NOW() AS Day", "DB_PLATFORM", "DB_PLATFORM", NewDataTable(structTable)),
                NewTask(categories[5], null, null, grantee),
                NewTask(categories[6], "SELECT 'Region', CONCAT('South-', '{@Region}')", "DB_PLATFORM"),
                NewTask(categories[7], "INSERT INTO " + objTable + " SELECT 7, '{@Region}'", null, "DB_PLATFORM")
            };
            // The PreSQLScript task's work lives in PreScriptOnDst, which is set once the task row
            // exists.
            Exec("UPDATE PKG_TaskConfigure SET PreScriptOnDst = {0} WHERE TaskID = {1}", "CREATE TABLE " + preTable + " (A INT)", taskIDs[3]);
            string caseID = NewID("C");
            string[] execTaskIDs = NewCase(caseID, taskIDs);
            // Points the case's execution at wkrDB, where the instance and grant checks below
            // look.
            Exec("UPDATE EXEC_Execution SET ExecOnDatabaseID = {0} WHERE ExecCaseID = {1}", wkrDB, caseID);
            // Region starts as North. The ReviseParameter script fills {@Region} with it, and its
            // result, South-North, is what ExecuteMergeTable sees later.
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Region', 'North')", caseID);

            InvokeAll(caseID, categories, taskIDs, execTaskIDs);

            Assert.All(execTaskIDs, e => Assert.Equal("Completed", Status(e)));
            Assert.NotNull(Scalar("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = {0}", wkrDB));
            Assert.Equal("127.0.0.1/bisuit/bisuit", Scalar("SELECT CONCAT(Host, '/', Db, '/', Username) FROM mysql.servers WHERE Server_name = 'bisuit'"));
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = 'bisuit' AND TABLE_NAME = {0}", preTable)));
            Assert.Equal("Id,Name,Day", Scalar("SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY ORDINAL_POSITION) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'bisuit' AND TABLE_NAME = {0}", structTable));
            // MIN over the privilege names returns the alphabetically first, ALTER, which shows
            // the account received rights on wkrDB.
            Assert.Equal("ALTER", Scalar("SELECT MIN(PRIVILEGE_TYPE) FROM information_schema.SCHEMA_PRIVILEGES WHERE TABLE_SCHEMA = {0} AND GRANTEE = {1}", wkrDB, "'" + grantee + "'@'localhost'"));
            Assert.Equal("South-North", Scalar("SELECT ParamValue FROM EXEC_CaseParameter WHERE ExecCaseID = {0} AND ParamName = 'Region'", caseID));
            // The merge script ran after ReviseParameter, so it inserted 7 with the revised name
            // South-North.
            Assert.Equal("7 South-North", Scalar("SELECT CONCAT(Id, ' ', Name) FROM " + objTable));
            Assert.Contains("Success: ExecuteSQLScript completed", Log(execTaskIDs[7]));
            Exec("DROP DATABASE " + wkrDB);
            Exec("DROP USER {0}@'localhost'", grantee);
        }

        [Fact]
        public void DatabaseProvider_FailingScript_IsLoggedAndEndsTheTaskFailed()
        {
            string caseID = NewID("C");
            // Targets a table that does not exist, so MariaDB rejects the script.
            string taskID = NewTask("ExecuteMergeTable", "INSERT INTO no_such_table VALUES (1)", null, "DB_PLATFORM");
            string execTaskID = NewCase(caseID, taskID)[0];
            Invoke("ExecuteMergeTable", caseID, execTaskID, taskID);
            Assert.Equal("Error", Status(execTaskID));
            // The log carries the server's own error text after "Failed:".
            Assert.Contains("Failed: Table 'bisuit.no_such_table' doesn't exist", Log(execTaskID));
        }

        [Fact]
        public void FetchProvider_LoadsQueryProcedureAndFolderRowsIntoTheDestinationTable()
        {
            string dstTable = NewID("fetch_"), procName = NewID("p_"), folder = NewID("fetchdir_");
            // Destination columns are Name and Qty, and each source below supplies both.
            Exec("CREATE TABLE " + dstTable + " (Name VARCHAR(20), Qty INT)");
            Exec("CREATE PROCEDURE " + procName + "() SELECT 'proc' AS Name, 3 AS Qty");
            // The folder is created in the SFTP account's home, and its name also serves as the
            // source database's name.
            Directory.CreateDirectory("/home/bisuitsftp/" + folder);
            File.WriteAllText("/home/bisuitsftp/" + folder + "/a.csv", "Name,Qty\nfile-a,4\nfile-b,5\n");
            // b.csv lists its columns in reverse order, and c.txt does not match the *.csv filter,
            // so "skipped" must never reach the table.
            File.WriteAllText("/home/bisuitsftp/" + folder + "/b.csv", "Qty,Name\n6,file-c\n");
            File.WriteAllText("/home/bisuitsftp/" + folder + "/c.txt", "Name,Qty\nskipped,9\n");
            // INSERT IGNORE because the DS_SFTP row is shared across runs; the peer listens on
            // port 2222 with the bisuitsftp account.
            Exec("INSERT IGNORE INTO COMM_DataSource VALUES ('DS_SFTP', '127.0.0.1', 'SFTP', 2222, 'bisuitsftp', 'bisuitsftp')");
            Exec("INSERT INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName) VALUES ({0}, 'DS_SFTP', {0})", folder);
            string tableID = NewDataTable(dstTable);
            string[] categories = { "ConstructedDataOperation", "ExecuteStoreProcedure", "FetchDataFromSharedFolder" };
            // All three tasks write to the same destination table; for the folder task, "*.csv" is
            // the file filter and the folder's database ID is the source.
            string[] taskIDs =
            {
                NewTask(categories[0], "SELECT 'query' AS Name, 1 AS Qty UNION ALL SELECT 'query', 2", "DB_PLATFORM", "DB_PLATFORM", tableID),
                NewTask(categories[1], "CALL " + procName + "()", "DB_PLATFORM", "DB_PLATFORM", tableID),
                NewTask(categories[2], "*.csv", folder, "DB_PLATFORM", tableID)
            };
            string caseID = NewID("C");
            string[] execTaskIDs = NewCase(caseID, taskIDs);

            InvokeAll(caseID, categories, taskIDs, execTaskIDs);

            Assert.All(execTaskIDs, e => Assert.Equal("Completed", Status(e)));
            // The sorted GROUP_CONCAT makes the check independent of insert order: 2 query rows, 1
            // procedure row and 3 file rows.
            Assert.Equal("file-a:4,file-b:5,file-c:6,proc:3,query:1,query:2", Scalar("SELECT GROUP_CONCAT(CONCAT(Name, ':', Qty) ORDER BY Name, Qty) FROM " + dstTable));
            // The folder task's count is the sum over its files: 2 rows from a.csv plus 1 from
            // b.csv.
            Assert.Equal(3, Convert.ToInt32(Scalar("SELECT ProcessedCount FROM EXEC_Task WHERE ExecTaskID = {0}", execTaskIDs[2])));
            Exec("DROP PROCEDURE " + procName);
        }

        [Fact]
        public void FetchProvider_MissingDestinationTable_EndsTheTaskFailed()
        {
            string caseID = NewID("C");
            // Registers a table name that is never created, so the destination check throws before
            // the source script runs.
            string taskID = NewTask("ConstructedDataOperation", "SELECT 1 AS Qty", "DB_PLATFORM", "DB_PLATFORM", NewDataTable(NewID("missing_")));
            string execTaskID = NewCase(caseID, taskID)[0];
            Invoke("ConstructedDataOperation", caseID, execTaskID, taskID);
            Assert.Equal("Error", Status(execTaskID));
            // The exception's message is logged with the "Error:" prefix.
            Assert.Contains("Error: The destination table doesn't exist.", Log(execTaskID));
        }
    }
}
