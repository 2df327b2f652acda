/*
 * Data operations a service node performs on the platform database named by the BISuitPlatform
 * connection string. The constructor builds one clsDataAccessOpr and shares it with the execution
 * and resource providers, so every call here and in them goes to that database. Callers write logs
 * and warnings to SVC_OpsLog and move execution tasks through their statuses in EXEC_Task. They
 * also check a case before running one of its tasks, release a task, and register the next waiting
 * one. The class further records the host's service and reads platform settings or a generated
 * report file.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Web;
using Newtonsoft.Json.Linq;
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;

namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    /// <summary>
    /// Basic data operations of a service node on the platform database (connection string "BISuitPlatform")
    /// </summary>
    public class clsServiceBasicDataOpr
    {
        public const string c_PlatformConnectionName = "BISuitPlatform";

        /// <summary>
        /// Public, so callers can reuse the same platform connection and providers.
        /// </summary>
        public clsDataAccessOpr _CurDataProvider = null;
        public clsExecutionProvider _ObjExecProvider = null;
        public clsResourceProvider _ObjResProvider = null;

        public clsServiceBasicDataOpr()
        {
            // If the BISuitPlatform entry is missing the indexer returns null, and this line
            // throws NullReferenceException.
            _CurDataProvider = new clsDataAccessOpr(ConfigurationManager.ConnectionStrings[c_PlatformConnectionName].ConnectionString);
            _ObjExecProvider = new clsExecutionProvider(_CurDataProvider);
            _ObjResProvider = new clsResourceProvider(_CurDataProvider);
        }

        #region Ops Log
        /// <summary>
        /// Every Record_ overload ends in InsertOpsLog; this one passes a processedCount of 0.
        /// </summary>
        public void Record_SvcOpsLog(string serviceCategory, string taskCategory, string execCaseID, string execTaskID, string taskID, string taskName,
            string actionName, string actionData, int dataVersion, string logStatus, string logMessage)
        {
            Record_SvcOpsLog(serviceCategory, taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, actionData, dataVersion, logStatus, logMessage, 0);
        }

        public void Record_SvcOpsLog(string serviceCategory, string taskCategory, string execCaseID, string execTaskID, string taskID, string taskName,
            string actionName, string actionData, int dataVersion, bool isSuccess, string logMessage)
        {
            Record_SvcOpsLog(serviceCategory, taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, actionData, dataVersion, isSuccess, logMessage, 0);
        }

        /// <summary>
        /// isSuccess becomes the status text Success or Failed.
        /// </summary>
        public void Record_SvcOpsLog(string serviceCategory, string taskCategory, string execCaseID, string execTaskID, string taskID, string taskName,
            string actionName, string actionData, int dataVersion, bool isSuccess, string logMessage, int processedCount)
        {
            Record_SvcOpsLog(serviceCategory, taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, actionData, dataVersion,
                isSuccess ? "Success" : "Failed", logMessage, processedCount);
        }

        public void Record_SvcOpsLog(string serviceCategory, string taskCategory, string execCaseID, string execTaskID, string taskID, string taskName,
            string actionName, string actionData, int dataVersion, string logStatus, string logMessage, int processedCount)
        {
            InsertOpsLog(serviceCategory, taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, actionData, dataVersion, logStatus, logMessage, processedCount, 0);
        }

        /// <summary>
        /// Warnings are stored with status Warning and IsWarning 1, while plain logs get IsWarning
        /// 0.
        /// </summary>
        public void Record_SvcOpsWarning(string serviceCategory, string taskCategory, string execCaseID, string execTaskID, string taskID, string taskName,
            string actionName, string actionData, int dataVersion, string logMessage)
        {
            Record_SvcOpsWarning(serviceCategory, taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, actionData, dataVersion, logMessage, 0);
        }

        public void Record_SvcOpsWarning(string serviceCategory, string taskCategory, string execCaseID, string execTaskID, string taskID, string taskName,
            string actionName, string actionData, int dataVersion, string logMessage, int processedCount)
        {
            InsertOpsLog(serviceCategory, taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, actionData, dataVersion, "Warning", logMessage, processedCount, 1);
        }

        private void InsertOpsLog(string serviceCategory, string taskCategory, string execCaseID, string execTaskID, string taskID, string taskName,
            string actionName, string actionData, int dataVersion, string logStatus, string logMessage, int processedCount, int isWarning)
        {
            // The value order must match the INSERT's column list. Every value, numbers included,
            // passes through clsQuery.ToSQLValue.
            object[] values = { serviceCategory, taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, actionData, dataVersion, logStatus, logMessage, processedCount, isWarning };
            _CurDataProvider.ExecuteNonQuery("INSERT INTO SVC_OpsLog (ServiceCategory, TaskCategory, ExecCaseID, ExecTaskID, TaskID, TaskName, ActionName, ActionData, DataVersion, LogStatus, LogMessage, ProcessedCount, IsWarning) VALUES ("
                + string.Join(", ", Array.ConvertAll(values, clsQuery.ToSQLValue)) + ")");
        }
        #endregion Ops Log

        #region Execution Task Status
        /// <summary>
        /// The short overloads set ExecMessage to empty and ProcessedCount to 0 and leave
        /// ExecResults untouched.
        /// </summary>
        public void Update_ExecTask_Status(string execTaskID, enuTaskStatusCategory taskStatus)
        {
            Update_ExecTask_Status(execTaskID, taskStatus, string.Empty, 0);
        }

        public void Update_ExecTask_Status(string execTaskID, enuTaskStatusCategory taskStatus, string execMessage)
        {
            Update_ExecTask_Status(execTaskID, taskStatus, execMessage, 0);
        }

        public void Update_ExecTask_Status(string execTaskID, enuTaskStatusCategory taskStatus, string execMessage, int processedCount)
        {
            UpdateExecTask(execTaskID, taskStatus, execMessage, processedCount, null);
        }

        public void Update_ExecTask_Status(string execTaskID, enuTaskStatusCategory taskStatus, bool isInvoked, string execNode, string execMessage, string execDetail, string execResults)
        {
            // The extra columns go into the same query first. UpdateExecTask then adds status,
            // message, a ProcessedCount of 0 and the time, and writes ExecResults only when it
            // isn't null.
            clsQuery objQuery = new dtEXECTask(new typLoginUserInfo()).GetQuerySet();
            objQuery.mUpdateSet.AddItem("IsInvoked", isInvoked);
            objQuery.mUpdateSet.AddItem("ExecNode", execNode);
            objQuery.mUpdateSet.AddItem("ExecDetail", execDetail);
            UpdateExecTask(execTaskID, taskStatus, execMessage, 0, execResults, objQuery);
        }

        private void UpdateExecTask(string execTaskID, enuTaskStatusCategory taskStatus, string execMessage, int processedCount, string execResults, clsQuery objQuery = null)
        {
            // A null query set is replaced by a fresh one from dtEXECTask.
            objQuery = objQuery ?? new dtEXECTask(new typLoginUserInfo()).GetQuerySet();
            objQuery.mUpdateSet.AddItem("TaskStatus", taskStatus.ToString());
            objQuery.mUpdateSet.AddItem("ExecMessage", execMessage);
            objQuery.mUpdateSet.AddItem("ProcessedCount", processedCount);
            objQuery.mUpdateSet.AddItem("LastUpdateTime", clsDateTimeOpr.GetFullDateTime());
            // null leaves the stored ExecResults as it is, while an empty string clears it.
            if (execResults != null)
            {
                objQuery.mUpdateSet.AddItem("ExecResults", execResults);
            }
            // Only the row with this ExecTaskID is updated.
            objQuery.mWhereSet.AddItem("ExecTaskID", execTaskID);
            _CurDataProvider.ExecuteNonQuery(objQuery.ToString(enuQueryOperate.Update));
        }

        public enuTaskStatusCategory Check_ExecTask_CurrentStatus(string execTaskID)
        {
            enuTaskStatusCategory taskStatus = enuTaskStatusCategory.Waiting;
            // Parses the stored TaskStatus text into the enum, e.g. "Running" becomes Running.
            Enum.TryParse(Convert.ToString(_CurDataProvider.ExecuteScalar(string.Format(
                "SELECT TaskStatus FROM EXEC_Task WHERE ExecTaskID = {0}", clsQuery.ToSQLValue(execTaskID)))), out taskStatus);
            return taskStatus;
        }

        public void Check_ExecTask_IsProcessing(string actionName, string execTaskID)
        {
            // Any status but Running, such as Failed or Done, throws a clsException carrying
            // actionName and the task ID.
            if (Check_ExecTask_CurrentStatus(execTaskID) != enuTaskStatusCategory.Running)
            {
                throw new clsException(actionName, execTaskID, "The current task has been cancelled or any exception happened.");
            }
        }
        #endregion Execution Task Status

        #region Execution Case Flow
        public int Check_ExecutionCase_PreCondition(string execCaseID, string taskID, out string conditionMsg, int retryTimes)
        {
            // Checks run in order. A missing or deleted case, a Failed or Done case, or a task
            // absent from the case gives c_PreConditionCheck_Failed. A skipped task gives
            // c_PreConditionCheck_Ignore, and anything else gives Passed with an empty message.
            dtEXECExecutionVw objCase = new dtBaseOpr(new dtEXECExecutionVw(new typLoginUserInfo()), _CurDataProvider).SearchByID(execCaseID) as dtEXECExecutionVw;
            if (objCase == null || objCase.mIsDeleted > 0)
            {
                conditionMsg = "Invalid execution case: " + execCaseID;
                return clsServiceConstants.c_PreConditionCheck_Failed;
            }
            if (objCase.mCaseStatus == enuTaskStatusCategory.Failed.ToString() || objCase.mCaseStatus == enuTaskStatusCategory.Done.ToString())
            {
                conditionMsg = string.Format("The execution case is {0}", objCase.mCaseStatus);
                return clsServiceConstants.c_PreConditionCheck_Failed;
            }
            // ExecuteScalar gives null when no EXEC_Task row matches both the case and the TaskID,
            // which is how an absent task differs from IsSkipped 0.
            object objSkipped = _CurDataProvider.ExecuteScalar(string.Format("SELECT IsSkipped FROM EXEC_Task WHERE ExecCaseID = {0} AND TaskID = {1}",
                clsQuery.ToSQLValue(execCaseID), clsQuery.ToSQLValue(taskID)));
            if (objSkipped == null)
            {
                conditionMsg = string.Format("The task [{0}] is not in the execution case", taskID);
                return clsServiceConstants.c_PreConditionCheck_Failed;
            }
            if (Convert.ToInt32(objSkipped) > 0)
            {
                conditionMsg = "The task is skipped by a logic switch";
                return clsServiceConstants.c_PreConditionCheck_Ignore;
            }
            conditionMsg = string.Empty;
            return clsServiceConstants.c_PreConditionCheck_Passed;
        }

        public void Release_Service_Invoke_Item(string execCaseID, string execTaskID)
        {
            // Clears IsInvoked only on the row matching both IDs; the task status is left
            // unchanged.
            _CurDataProvider.ExecuteNonQuery(string.Format("UPDATE EXEC_Task SET IsInvoked = 0 WHERE ExecCaseID = {0} AND ExecTaskID = {1}",
                clsQuery.ToSQLValue(execCaseID), clsQuery.ToSQLValue(execTaskID)));
        }

        /// <summary>
        /// Makes the first waiting task of the case ready for the master node; with none left the case is Done
        /// </summary>
        public bool Register_NextStepTask(string execCaseID, out string resultMsg, int retryTimes)
        {
            // Skipped and non-Waiting tasks are passed over. For example, SortIndex 1 Done, 2
            // Waiting but skipped, and 3 Waiting picks the task at 3.
            object objNextTaskID = _CurDataProvider.ExecuteScalar(string.Format(
                "SELECT ExecTaskID FROM EXEC_Task WHERE ExecCaseID = {0} AND TaskStatus = 'Waiting' AND IsSkipped = 0 ORDER BY SortIndex LIMIT 1",
                clsQuery.ToSQLValue(execCaseID)));
            // With no waiting task left, the case is set Done with the database's NOW() and false
            // is returned.
            if (objNextTaskID == null)
            {
                _CurDataProvider.ExecuteNonQuery(string.Format("UPDATE EXEC_Execution SET CaseStatus = 'Done', LastUpdateTime = NOW() WHERE ExecCaseID = {0}", clsQuery.ToSQLValue(execCaseID)));
                resultMsg = "The execution case is done";
                return false;
            }
            // The Ready update goes through the short overload, so ExecMessage becomes empty and
            // ProcessedCount 0. On true, resultMsg carries the ExecTaskID rather than a message.
            Update_ExecTask_Status(Convert.ToString(objNextTaskID), enuTaskStatusCategory.Ready);
            resultMsg = Convert.ToString(objNextTaskID);
            return true;
        }
        #endregion Execution Case Flow

        #region Host Service
        public string GetCurrentHostName()
        {
            // Inside a web request the result is scheme, host and port plus the application path
            // without its trailing slash. A path of /bisuit is appended as /bisuit, while the root
            // path / adds nothing.
            if (HttpContext.Current != null)
            {
                HttpRequest request = HttpContext.Current.Request;
                return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/');
            }
            return "http://" + Environment.MachineName;
        }

        public void RegisterHostService(string serviceCategory, string taskCategory, string hostURL, string serviceURL, string invokeMethod)
        {
            // An insert that collides with a unique key updates the existing row's
            // ServiceCategory, ServiceURL and InvokeMethod and refreshes RegisteredTime.
            // TaskCategory and HostURL aren't in the update list.
            _CurDataProvider.ExecuteNonQuery(string.Format(
                "INSERT INTO SVC_HostService (ServiceCategory, TaskCategory, HostURL, ServiceURL, InvokeMethod, RegisteredTime) VALUES ({0}, {1}, {2}, {3}, {4}, NOW()) " +
                "ON DUPLICATE KEY UPDATE ServiceCategory = VALUES(ServiceCategory), ServiceURL = VALUES(ServiceURL), InvokeMethod = VALUES(InvokeMethod), RegisteredTime = NOW()",
                clsQuery.ToSQLValue(serviceCategory), clsQuery.ToSQLValue(taskCategory), clsQuery.ToSQLValue(hostURL), clsQuery.ToSQLValue(serviceURL), clsQuery.ToSQLValue(invokeMethod)));
        }
        #endregion Host Service

        #region Resources
        public dtPLTPlatformConfigure Get_Platform_Configuration()
        {
            dtPLTPlatformConfigure objConfig = new dtPLTPlatformConfigure(new typLoginUserInfo());
            // Only the first configuration row is loaded; with none the object keeps its field
            // defaults.
            DataTable tblConfig = _CurDataProvider.ExecuteTable(objConfig.GetQuerySet().ToString());
            if (tblConfig.Rows.Count > 0)
            {
                objConfig.LoadFromRow(tblConfig.Rows[0]);
            }
            return objConfig;
        }

        /// <summary>
        /// Bytes of the report that the generator task of the same case produced (its results JSON holds FileName and FilePath)
        /// </summary>
        public byte[] PickUpGeneratorFile(string genTaskID, string execCaseID, ref string fileName)
        {
            // Looked up by the generator's TaskID within the case, not by ExecTaskID.
            string execResults = Convert.ToString(_CurDataProvider.ExecuteScalar(string.Format(
                "SELECT ExecResults FROM EXEC_Task WHERE ExecCaseID = {0} AND TaskID = {1}", clsQuery.ToSQLValue(execCaseID), clsQuery.ToSQLValue(genTaskID))));
            // Empty, NULL or {} results mean the report doesn't exist yet.
            if (string.IsNullOrWhiteSpace(execResults) || execResults == "{}")
            {
                throw new clsException("PickUpGeneratorFile", genTaskID, "The report of the generator task isn't produced.");
            }
            JObject objResults = JObject.Parse(execResults);
            fileName = (string)objResults["FileName"];
            // FilePath and FileName are joined by plain concatenation, so FilePath must end with a
            // separator: /data/reports/ and sales.xlsx read /data/reports/sales.xlsx.
            return System.IO.File.ReadAllBytes((string)objResults["FilePath"] + fileName);
        }

        public clsDataAccessOpr GetSpeicalDataSourceAccessOpr(clsConnectionCredential connCred)
        {
            // Builds the connection string from the credential and hands it to the overload below.
            return GetSpeicalDataSourceAccessOpr(connCred.DataSourceCategory, connCred.GetConnectionString());
        }

        public clsDataAccessOpr GetSpeicalDataSourceAccessOpr(enuDataSourceCategory dataSourceCategory, string connectionString)
        {
            // Each call returns a new accessor on the given connection string.
            return new clsDataAccessOpr(connectionString);
        }
        #endregion Resources
    }
}
