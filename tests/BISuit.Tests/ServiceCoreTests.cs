/*
 * Tests the service core. It covers service registration from the default page and task invocation
 * three ways: a direct call, a request through the WCF endpoint, and a call inside an ambient
 * transaction. It also covers the precondition checks that set a task's status before it runs,
 * logic switch jumps, cleanup of expired case databases, the SQL text builder and placeholder
 * parsing. Most tests build a case of ordered tasks, invoke the first, and check its status, its
 * log and the next task's status. The next task moves from Waiting to Ready only when the case may
 * go on.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Transactions;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using Xunit;
using static BISuit.Tests.TestPlatform;

namespace BISuit.Tests
{
    public class ServiceCoreTests
    {
        [Fact]
        public void DefaultPage_RegistersEachConfiguredServiceOnce_AndShowsAFailingRegistration()
        {
            // The first request registers. The second must find the same 17 rows rather than add
            // 17 more.
            Get("Default.aspx");
            string page = Get("Default.aspx");
            Assert.Equal(17, Regex.Matches(page, "<td>Registerred</td>").Count);
            Assert.Equal(17L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM SVC_HostService WHERE HostURL = {0}", "http://127.0.0.1:8080")));
            Assert.Equal("http://127.0.0.1:8080/ServiceAdapter.svc", Scalar("SELECT ServiceURL FROM SVC_HostService WHERE TaskCategory = 'EmailOperation'"));

            // With the table renamed, every registration fails. The finally block restores the
            // table even if Get throws, so later tests still find it.
            Exec("RENAME TABLE SVC_HostService TO SVC_HostService_Off");
            try
            {
                page = Get("Default.aspx");
            }
            finally
            {
                Exec("RENAME TABLE SVC_HostService_Off TO SVC_HostService");
            }
            // Each of the 17 rows shows the database's missing-table message instead of
            // Registerred.
            Assert.Equal(17, Regex.Matches(page, "<td>[^<]*SVC_HostService' doesn't exist</td>").Count);
        }

        [Fact]
        public void MasterStandIn_TouchAndInvokeThroughTheWcfEndpoint()
        {
            string caseID = NewID("C");
            string taskID = NewTask("LogicSwitcher");
            string[] execTasks = NewCase(caseID, taskID, NewTask("PreSQLScript"));
            // RunMaster returns the raw response text, so the checks look for WCF response element
            // names.
            string output = RunMaster("Touch");
            Assert.Contains("TouchResponse", output);
            output = RunMaster(string.Join(" ", "LogicSwitcher", caseID, execTasks[0], taskID));
            Assert.Contains("InvokeDataFlowTaskResponse", output);
            Assert.Equal("Completed_Success", Status(execTasks[0]));
            Assert.Equal("Ready", Status(execTasks[1]));
        }

        [Fact]
        public void InvokeDataFlowTask_UnderAnAmbientTransaction_EachStatementStandsOnItsOwn()
        {
            string caseID = NewID("C");
            string taskID = NewTask("LogicSwitcher");
            string[] execTasks = NewCase(caseID, taskID, NewTask("PreSQLScript"));
            // The scope is disposed without Complete, so anything enlisted in it rolls back. The
            // statuses asserted afterwards show the service's writes were committed on their own.
            using (new TransactionScope())
            {
                Invoke("LogicSwitcher", caseID, execTasks[0], taskID);
            }
            Assert.Equal("Completed_Success", Status(execTasks[0]));
            Assert.Equal("Ready", Status(execTasks[1]));
        }

        [Fact]
        public void InvokeDataFlowTask_UnknownCategory_IsLoggedAndFailed()
        {
            string caseID = NewID("C");
            string taskID = NewTask("LogicSwitcher");
            string execTaskID = NewCase(caseID, taskID)[0];
            // The unknown category fails before the task is marked invoked, so IsInvoked stays 0
            // and the log holds only that one line.
            Invoke("NoSuchCategory", caseID, execTaskID, taskID);
            Assert.Equal(new[] { "Failed: Not defined Task Category." }, Log(execTaskID));
            Assert.Equal("Failed", Status(execTaskID));
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT IsInvoked FROM EXEC_Task WHERE ExecTaskID = {0}", execTaskID)));
        }

        [Fact]
        public void InvokeDataFlowTask_RunningTask_GetsOnlyTheWarning()
        {
            string caseID = NewID("C");
            string taskID = NewTask("LogicSwitcher");
            string[] execTasks = NewCase(caseID, taskID, NewTask("PreSQLScript"));
            // A task already marked Running turns the request away. Only the warning is logged,
            // and neither status changes.
            Exec("UPDATE EXEC_Task SET TaskStatus = 'Running' WHERE ExecTaskID = {0}", execTasks[0]);
            Invoke("LogicSwitcher", caseID, execTasks[0], taskID);
            Assert.Equal(new[] { "Warning: The execution task is running, current request will be cancelled." }, Log(execTasks[0]));
            Assert.Equal("Running", Status(execTasks[0]));
            Assert.Equal("Waiting", Status(execTasks[1]));
        }

        [Fact]
        public void InvokeDataFlowTask_PreConditionBranches()
        {
            // Failed: the case is deleted
            string caseID = NewID("C");
            string taskID = NewTask("LogicSwitcher");
            string[] execTasks = NewCase(caseID, taskID, NewTask("PreSQLScript"));
            // A deleted case fails the task and leaves the next task Waiting.
            Exec("UPDATE EXEC_Execution SET IsDeleted = 1 WHERE ExecCaseID = {0}", caseID);
            Invoke("LogicSwitcher", caseID, execTasks[0], taskID);
            Assert.Equal(new[] { "Failed: Invalid execution case: " + caseID }, Log(execTasks[0]));
            Assert.Equal("Failed", Status(execTasks[0]));
            Assert.Equal("Waiting", Status(execTasks[1]));

            // Ignore: the task was skipped by a jump; the case goes on
            caseID = NewID("C");
            execTasks = NewCase(caseID, taskID, NewTask("PreSQLScript"));
            // A task flagged skipped becomes Ignore, and the next task still becomes Ready.
            Exec("UPDATE EXEC_Task SET IsSkipped = 1 WHERE ExecTaskID = {0}", execTasks[0]);
            Invoke("LogicSwitcher", caseID, execTasks[0], taskID);
            Assert.Equal(new[] { "Ignore: The task is skipped by a logic switch" }, Log(execTasks[0]));
            Assert.Equal("Ignore", Status(execTasks[0]));
            Assert.Equal("Ready", Status(execTasks[1]));
        }

        [Fact]
        public void LogicSwitcher_FirstSatisfiedSwitchInSortOrder_JumpsTheCase()
        {
            string caseID = NewID("C");
            string taskID = NewTask("LogicSwitcher");
            string skippedTaskID = NewTask("PreSQLScript"), targetTaskID = NewTask("PreSQLScript"), otherTaskID = NewTask("PreSQLScript");
            string[] execTasks = NewCase(caseID, taskID, skippedTaskID, targetTaskID, otherTaskID);
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Amount', '150')", caseID);
            // 'disabled' (IsEnabled 0) and 'deleted' (IsDeleted 1) are passed over even though
            // they run SELECT 1. 'small amount' (SortIndex 3) runs before 'big amount' (4). With
            // Amount 150, 150 < 100 is false and 150 > 100 is true, so the jump goes to
            // targetTaskID.
            Exec("INSERT INTO PKG_TaskConditionSwitch (SwitchID, TaskID, SwitchName, ConditionScript, JumpToTaskID, SortIndex, IsEnabled, IsDeleted) VALUES " +
                "({0}, {1}, 'disabled', 'SELECT 1', {3}, 1, 0, 0), ({4}, {1}, 'deleted', 'SELECT 1', {3}, 2, 1, 1), " +
                "({5}, {1}, 'big amount', 'SELECT {{@Amount}} > 100', {2}, 4, 1, 0), ({6}, {1}, 'small amount', 'SELECT {{@Amount}} < 100', {3}, 3, 1, 0)",
                NewID("S"), taskID, targetTaskID, otherTaskID, NewID("S"), NewID("S"), NewID("S"));
            Invoke("LogicSwitcher", caseID, execTasks[0], taskID);
            // The log names the target by the four characters after the first one in its task ID.
            string targetNo = targetTaskID.Substring(1, 4);
            Assert.Contains("Completed_Success: Meet the [big amount] criteria, jump to [" + targetNo + "]-[PreSQLScript task]", Log(execTasks[0]));
            Assert.Equal("Completed_Success", Status(execTasks[0]));
            // The task between the switch and the target becomes Ignore, the target becomes Ready,
            // and the task after it stays Waiting.
            Assert.Equal(new[] { "Ignore", "Ready", "Waiting" }, execTasks.Skip(1).Select(Status).ToArray());
        }

        [Fact]
        public void LogicSwitcher_NoSatisfiedSwitch_GoesAhead()
        {
            string caseID = NewID("C");
            string taskID = NewTask("LogicSwitcher");
            string[] execTasks = NewCase(caseID, taskID, NewTask("PreSQLScript"));
            // Only some columns are given, so the rest take their table defaults. 'SELECT 0' is
            // never satisfied.
            Exec("INSERT INTO PKG_TaskConditionSwitch (SwitchID, TaskID, SwitchName, ConditionScript, JumpToTaskID) VALUES ({0}, {1}, 'never', 'SELECT 0', NULL)", NewID("S"), taskID);
            Invoke("LogicSwitcher", caseID, execTasks[0], taskID);
            Assert.Contains("Completed_Success: Not satisfied condition, still go ahead", Log(execTasks[0]));
            Assert.Equal("Completed_Success", Status(execTasks[0]));
            Assert.Equal("Ready", Status(execTasks[1]));
        }

        [Fact]
        public void CleanFlowExpiredFile_DropsTheWorkingDatabaseOfExpiredDoneCasesOnly()
        {
            // the first case's database can't be dropped by its working account (SELECT only): that case stays, the others go on
            string[] dbNames = { NewID("wkr_locked_"), NewID("wkr_old_"), NewID("wkr_young_") };
            string[] caseIDs = { NewID("B"), NewID("C"), NewID("C") };
            foreach (string host in new[] { "localhost", "127.0.0.1" })
            {
                // The account is created for both host names so a login matches either form of the
                // local address. It gets only SELECT, on the first database.
                Exec("CREATE USER IF NOT EXISTS 'bisuit_ro'@'" + host + "' IDENTIFIED BY 'ro'");
                Exec("GRANT SELECT ON `" + dbNames[0] + "`.* TO 'bisuit_ro'@'" + host + "'");
            }
            Exec("INSERT IGNORE INTO COMM_DataSource VALUES ('DS_MARIADB_RO', '127.0.0.1', 'MariaDB', 3306, 'bisuit_ro', 'ro')");
            for (int i = 0; i < 3; i++)
            {
                Exec("CREATE DATABASE `" + dbNames[i] + "`");
                Exec("INSERT INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName) VALUES ({0}, {1}, {0})", dbNames[i], i == 0 ? "DS_MARIADB_RO" : "DS_MARIADB");
                // All three cases are Done with delete-after-completion set. The first two were
                // updated 10 days ago and the third 1 day ago. With CaseDBKeepDays 3, only the
                // first two are expired, and of those only the second can be dropped.
                Exec("INSERT INTO EXEC_Execution (ExecCaseID, CaseStatus, ExecOnDatabaseID, IsDeleteAfterCompleted, LastUpdateTime) VALUES ({0}, 'Done', {1}, 1, NOW() - INTERVAL {2} DAY)",
                    caseIDs[i], dbNames[i], i < 2 ? 10 : 1);
            }
            string caseID = NewID("C");
            string taskID = NewTask("CleanFlowExpiredFile");
            Exec("UPDATE PKG_TaskConfigure SET CaseDBKeepDays = 3 WHERE TaskID = {0}", taskID);
            string execTaskID = NewCase(caseID, taskID)[0];

            Invoke("CleanFlowExpiredFile", caseID, execTaskID, taskID);

            Assert.Equal("Done", Status(execTaskID));
            // ProcessedCount 1 is the single dropped database. The task still ends Done despite
            // the read-only failure.
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT ProcessedCount FROM SVC_OpsLog WHERE ExecTaskID = {0} AND ActionName = 'SYS_CaseClean' AND LogStatus = 'Done'", execTaskID)));
            Assert.Null(Scalar("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = {0}", dbNames[1]));
            Assert.NotNull(Scalar("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = {0}", dbNames[2]));
            // Only the dropped case and its database row are flagged deleted. The locked and the
            // young ones stay at 0.
            Assert.Equal(new[] { 0, 1, 0 }, caseIDs.Select(c => Convert.ToInt32(Scalar("SELECT IsDeleted FROM EXEC_Execution WHERE ExecCaseID = {0}", c))).ToArray());
            Assert.Equal(new[] { 0, 1, 0 }, dbNames.Select(d => Convert.ToInt32(Scalar("SELECT IsDeleted FROM COMM_Database WHERE DatabaseID = {0}", d))).ToArray());
            // Removes the databases this run left behind.
            Exec("DROP DATABASE `" + dbNames[0] + "`");
            Exec("DROP DATABASE `" + dbNames[2] + "`");

            // a case whose working server has no credential: the clean fails
            Exec("UPDATE COMM_Database SET DataSourceID = 'DS_MISSING' WHERE DatabaseID = {0}", dbNames[0]);
            execTaskID = NewCase(caseID = NewID("C"), taskID)[0];
            Invoke("CleanFlowExpiredFile", caseID, execTaskID, taskID);
            Assert.Equal("Error", Status(execTaskID));
            Assert.Contains("Error: Can't found the credential info for Working Server:", Log(execTaskID));
            // Marks the leftover cases deleted so later cleanup runs skip them.
            Exec("UPDATE EXEC_Execution SET IsDeleted = 1 WHERE ExecCaseID IN ({0}, {1})", caseIDs[0], caseIDs[2]);
        }

        [Fact]
        public void Query_WritesMariaDBSelectAndUpdate()
        {
            clsQuery query = new clsQuery("EXEC_Task");
            query.mSelectSet.AddSelItem("ExecTaskID");
            query.mSelectSet.mTopNum = 1;
            query.mWhereSet.AddItem("TaskStatus", "it's");
            query.mWhereSet.AddItem("LastUpdateTime", enuSQLCompare.LessThan, "2026-01-01");
            query.mOrderBySet.AddOrderBy("SortIndex", true);
            // Identifiers are backquoted, quotes in values are doubled, the true order flag gives
            // DESC, and mTopNum becomes LIMIT.
            Assert.Equal("SELECT `ExecTaskID` FROM `EXEC_Task` WHERE `TaskStatus` = 'it''s' AND `LastUpdateTime` < '2026-01-01' ORDER BY `SortIndex` DESC LIMIT 1", query.ToString());
            query.mUpdateSet.AddItem("IsDeleted", 1D);
            query.mUpdateSet.AddItem("DeletedByID", null);
            // The update reuses the where set. The double 1D prints as 1 and null prints as NULL.
            Assert.Equal("UPDATE `EXEC_Task` SET `IsDeleted` = 1, `DeletedByID` = NULL WHERE `TaskStatus` = 'it''s' AND `LastUpdateTime` < '2026-01-01'", query.ToString(enuQueryOperate.Update));
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // th-TH defaults to the Buddhist calendar, so formatting through the current culture
            // would shift the year. The expected text shows dates are written in a fixed format.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            try
            {
                Assert.Equal("'2026-01-02 13:04:05'", clsQuery.ToSQLValue(new DateTime(2026, 1, 2, 13, 4, 5)));
            }
            finally
            {
                // Restored in finally so a failed assert doesn't leak the culture to other tests
                // on this thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CustomizedParameters_ReplaceTheirPlaceholders_AndLeaveUnknownOnes()
        {
            string caseID = NewID("C");
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Region', 'North'), ({0}, 'Year', '2026')", caseID);
            string parsed = string.Empty, info = string.Empty;
            // Every occurrence of a known parameter is replaced. An unknown one stays as written
            // and is listed in info, ending with ';'.
            new clsServiceBasicDataOpr()._ObjExecProvider.ParseSQLScriptByCustomizedParameters(caseID, "Sales {@Region} {@Year} {@Region} {@Missing}", ref parsed, ref info);
            Assert.Equal("Sales North 2026 North {@Missing}", parsed);
            Assert.Equal("Not defined parameters: Missing;", info);
        }

        internal static string RunMaster(string arguments)
        {
            // The script path is relative to the test's working directory. Redirecting stdout
            // requires UseShellExecute to be false.
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bash", "../../../../../stubs/master.sh " + arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // Reading to the end before WaitForExit keeps a full output pipe from blocking the
            // child forever.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
