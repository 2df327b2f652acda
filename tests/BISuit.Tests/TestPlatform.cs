/*
 * Shared helpers that tests use to seed the platform database and to drive the service under test.
 * Every statement runs through one data-access object. The static constructor inserts a data
 * source row and a platform database row before any member is used, with INSERT IGNORE so later
 * runs keep the rows already there. Exec and Scalar build statements from SQL literals of their
 * arguments. NewTask and NewCase create a design task and a case of exec tasks, Invoke runs one
 * exec task, and Status and Log read back its outcome. Parallel test runs are disabled for the
 * assembly, so tests that write these shared tables run one at a time.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Slave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BISuit.Tests
{
    /// <summary>
    /// Rows of the platform database for a test, and the master node's calls
    /// </summary>
    public static class TestPlatform
    {
        public const string WebURL = "http://127.0.0.1:8080/";
        /// <summary>
        /// Built when the type is first used, from the BISuitPlatform connection string in the
        /// config file; every helper below goes through this one instance.
        /// </summary>
        public static readonly clsDataAccessOpr Db = new clsDataAccessOpr(ConfigurationManager.ConnectionStrings["BISuitPlatform"].ConnectionString);

        static TestPlatform()
        {
            // Tests use the fixed IDs DS_MARIADB and DB_PLATFORM as the source database whenever a
            // task has a script.
            Exec("INSERT IGNORE INTO COMM_DataSource VALUES ('DS_MARIADB', '127.0.0.1', 'MariaDB', 3306, 'bisuit', 'bisuit')");
            Exec("INSERT IGNORE INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName) VALUES ('DB_PLATFORM', 'DS_MARIADB', 'bisuit')");
        }

        public static string NewID(string prefix)
        {
            // Takes the first ten hex characters of a fresh GUID, so NewID("T") gives T plus 10
            // characters, 11 in all; rows from repeated runs then get distinct keys.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>Runs a statement whose {0}, {1}... are filled with SQL literals of the values</summary>
        public static int Exec(string sql, params object[] values)
        {
            // Only the values become SQL literals; the SQL text itself goes through string.Format,
            // so a literal brace in it must be doubled, as in {{@Region}}.
            return Db.ExecuteNonQuery(string.Format(sql, values.Select(clsQuery.ToSQLValue).ToArray()));
        }

        public static object Scalar(string sql, params object[] values)
        {
            return Db.ExecuteScalar(string.Format(sql, values.Select(clsQuery.ToSQLValue).ToArray()));
        }

        public static string NewTask(string category, string scriptOnSrc = null, string srcDatabaseID = null, string dstDatabaseID = null, string dstTableID = null)
        {
            string taskID = NewID("T");
            // TaskNo is the four characters that follow the T prefix.
            Exec("INSERT INTO PKG_TaskConfigure (TaskID, TaskNo, TaskName, TaskCategory, ScriptOnSrc, SrcDatabaseID, DstDatabaseID, DstDataTableID) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})",
                taskID, taskID.Substring(1, 4), category + " task", category, scriptOnSrc, srcDatabaseID, dstDatabaseID, dstTableID);
            return taskID;
        }

        /// <summary>A case (as the master writes it) with one exec task per design task, in order, the first one Ready; returns the exec task IDs</summary>
        public static string[] NewCase(string caseID, params string[] taskIDs)
        {
            Exec("INSERT INTO EXEC_Execution (ExecCaseID, LastUpdateTime) VALUES ({0}, NOW())", caseID);
            // ToArray runs the lazy Select at once; without it none of the exec task rows would be
            // inserted here.
            return taskIDs.Select((taskID, i) =>
            {
                string execTaskID = NewID("E");
                // SortIndex counts from 1, so three tasks give 1 Ready and invoked, then 2 and 3
                // Waiting and not invoked.
                Exec("INSERT INTO EXEC_Task (ExecTaskID, ExecCaseID, TaskID, SortIndex, TaskStatus, IsInvoked) VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
                    execTaskID, caseID, taskID, i + 1, i == 0 ? "Ready" : "Waiting", i == 0 ? 1 : 0);
                return execTaskID;
            }).ToArray();
        }

        public static void Invoke(string category, string caseID, string execTaskID, string taskID)
        {
            // Runs the exec task inside this process through the slave adapter, as the master node
            // would call it.
            new ServiceAdapter().InvokeDataFlowTask(category, caseID, execTaskID, taskID);
        }

        public static string Status(string execTaskID)
        {
            // Convert.ToString turns a null or DBNull result into an empty string.
            return Convert.ToString(Scalar("SELECT TaskStatus FROM EXEC_Task WHERE ExecTaskID = {0}", execTaskID));
        }

        /// <summary>The ops log lines of an exec task as "LogStatus: LogMessage"</summary>
        public static string[] Log(string execTaskID)
        {
            // Rows are ordered by LogID; assertions compare whole lines such as "TASK_FAIL_DONE:
            // toObjectIDs is empty".
            return Db.ExecuteTable(string.Format("SELECT LogStatus, LogMessage FROM SVC_OpsLog WHERE ExecTaskID = {0} ORDER BY LogID", clsQuery.ToSQLValue(execTaskID)))
                .Rows.Cast<System.Data.DataRow>().Select(r => r[0] + ": " + r[1]).ToArray();
        }

        public static string Get(string path)
        {
            // The WebClient is disposed after one download; a non-success status raises a
            // WebException.
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(WebURL + path);
            }
        }
    }
}
