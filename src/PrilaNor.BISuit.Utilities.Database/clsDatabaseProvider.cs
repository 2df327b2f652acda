using System;
using System.Data;
using System.Linq;
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.DBHelper;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;

namespace PrilaNor.BISuit.Utilities.Database
{
    /// <summary>
    /// Database DDL and script tasks of a case, on MariaDB
    /// </summary>
    public class clsDatabaseProvider : clsServiceBasicDataOpr
    {
        #region Task Context
        /// <summary>
        /// Per-run state handed to each operation's work delegate. The script fields hold the
        /// task's scripts after customized parameters are substituted. The destination credential
        /// and access stay null unless RunDatabaseTask opens the destination.
        /// </summary>
        protected class typDBTaskContext
        {
            public string mExecCaseID = string.Empty;
            public string mExecTaskID = string.Empty;
            public dtEXECTaskListVw mTask = null;
            public string mPreScriptOnDst = string.Empty;
            public string mScriptOnSrc = string.Empty;
            public string mFinScriptOnDst = string.Empty;
            public clsConnectionCredential mDstCred = null;
            public clsDataAccessOpr mDstAccess = null;
        }
        #endregion

        public void CreateDBInstance(string execCaseID, string execTaskID)
        {
            // needDstDatabase is false here: the work uses the server credential of the case's
            // working database, not the task's destination.
            RunDatabaseTask(execCaseID, execTaskID, enuTaskCategory_DataFlow.CreateDatabaseInstance.ToString(), "CreateDBInstance", false, ctx =>
            {
                clsConnectionCredential wkrCred = GetWorkingDatabaseCred(execCaseID);
                // Reports 0 when the database already exists, so a rerun does not fail on CREATE
                // DATABASE.
                if (clsDBHelper.CheckDatabaseExisting(wkrCred, wkrCred.DatabaseName))
                {
                    return 0;
                }
                // Runs through the server-level credential from GetServerCred, since the database
                // does not exist yet.
                new clsDataAccessOpr(clsDBHelper.GetServerCred(wkrCred).GetConnectionString()).ExecuteNonQuery(string.Format("CREATE DATABASE `{0}`", wkrCred.DatabaseName));
                return 1;
            });
        }

        public void CreateDBLinkedServer(string execCaseID, string execTaskID)
        {
            RunDatabaseTask(execCaseID, execTaskID, enuTaskCategory_DataFlow.CreateDatabaseLinkedServer.ToString(), "CreateDBLinkedServer", false, ctx =>
            {
                // The linked server is named after the source database name. CREATE OR REPLACE
                // lets a rerun overwrite an earlier definition. A port of 0 or less falls back to
                // 3306.
                clsConnectionCredential srcCred = _ObjResProvider.GetConnectionCredForDatabase(ctx.mTask.mSrcDatabaseID, enuAccountCategory.CONN, enuDataAccessLevel.DBAccess);
                if (srcCred.IsEmpty)
                {
                    throw new clsException("CreateDBLinkedServer", ctx.mTask.mSrcDatabaseID, "Invalid src database connection");
                }
                clsConnectionCredential wkrCred = GetWorkingDatabaseCred(execCaseID);
                new clsDataAccessOpr(clsDBHelper.GetServerCred(wkrCred).GetConnectionString()).ExecuteNonQuery(string.Format(
                    "CREATE OR REPLACE SERVER `{0}` FOREIGN DATA WRAPPER mysql OPTIONS (HOST {1}, PORT {2}, DATABASE {3}, USER {4}, PASSWORD {5})",
                    srcCred.DatabaseName, clsQuery.ToSQLValue(srcCred.DataSourceName), srcCred.ServicePort > 0 ? srcCred.ServicePort : 3306,
                    clsQuery.ToSQLValue(srcCred.DatabaseName), clsQuery.ToSQLValue(srcCred.AccountName), clsQuery.ToSQLValue(srcCred.AccountPwd)));
                return 1;
            });
        }

        public void CreateDBScript(string execCaseID, string execTaskID)
        {
            // The task's source script runs against the destination, and whatever ExecuteNonQuery
            // returns is recorded as the processed count.
            RunDatabaseTask(execCaseID, execTaskID, enuTaskCategory_DataFlow.CreateDatabaseObject.ToString(), "CreateDBScript", true,
                ctx => ctx.mDstAccess.ExecuteNonQuery(ctx.mScriptOnSrc));
        }

        public void CreatePreSQLScript(string execCaseID, string execTaskID)
        {
            // The work does nothing and reports 0, so the pre- and final scripts run by
            // RunDatabaseTask are the whole task. needDstDatabase is true, so the destination
            // credential is still checked when both scripts are blank.
            RunDatabaseTask(execCaseID, execTaskID, enuTaskCategory_DataFlow.PreSQLScript.ToString(), "CreatePreSQLScript", true, ctx => 0);
        }

        public void CreateTableStructure(string execCaseID, string execTaskID)
        {
            RunDatabaseTask(execCaseID, execTaskID, enuTaskCategory_DataFlow.CreateTableStructure.ToString(), "CreateTableStructure", true, ctx =>
            {
                // Only the column schema of the source result is used. Each type is mapped by
                // GetColumnSQLType. IF NOT EXISTS leaves an existing table as it is. The count
                // returned is the number of columns, not rows.
                DataTable tblSource = GetSourceAccess(ctx).ExecuteTable(ctx.mScriptOnSrc);
                string columns = string.Join(", ", tblSource.Columns.Cast<DataColumn>().Select(c => string.Format("`{0}` {1}", c.ColumnName, GetColumnSQLType(c.DataType))));
                ctx.mDstAccess.ExecuteNonQuery(string.Format("CREATE TABLE IF NOT EXISTS `{0}` ({1})", ctx.mTask.mvDstDataTableName, columns));
                return tblSource.Columns.Count;
            });
        }

        public void GrantAccessForDBInstance(string execCaseID, string execTaskID)
        {
            RunDatabaseTask(execCaseID, execTaskID, enuTaskCategory_DataFlow.GrantAccessOperation.ToString(), "GrantAccessForDBInstance", true, ctx =>
            {
                clsConnectionCredential wkrCred = GetWorkingDatabaseCred(execCaseID);
                clsDataAccessOpr wkrAccess = new clsDataAccessOpr(clsDBHelper.GetServerCred(wkrCred).GetConnectionString());
                // Grants to every host entry of the destination account in mysql.user. With no
                // entries nothing is granted and 0 is reported.
                DataTable tblHosts = wkrAccess.ExecuteTable(string.Format("SELECT Host FROM mysql.user WHERE User = {0}", clsQuery.ToSQLValue(ctx.mDstCred.AccountName)));
                foreach (DataRow row in tblHosts.Rows)
                {
                    wkrAccess.ExecuteNonQuery(string.Format("GRANT ALL PRIVILEGES ON `{0}`.* TO {1}@{2}", wkrCred.DatabaseName,
                        clsQuery.ToSQLValue(ctx.mDstCred.AccountName), clsQuery.ToSQLValue(row["Host"])));
                }
                return tblHosts.Rows.Count;
            });
        }

        public void ReviseParameter(string execCaseID, string execTaskID, string taskCategory)
        {
            // The task category comes from the caller, and the destination is opened only if a
            // pre- or final script exists.
            RunDatabaseTask(execCaseID, execTaskID, taskCategory, "ReviseParameter", false, ctx =>
            {
                DataTable tblParams = GetSourceAccess(ctx).ExecuteTable(ctx.mScriptOnSrc);
                foreach (DataRow row in tblParams.Rows)
                {
                    // Writes to EXEC_CaseParameter through the platform's own provider, not the
                    // destination. Column 0 of each source row is the parameter name and column 1
                    // is its value as a string.
                    _CurDataProvider.ExecuteNonQuery(string.Format("REPLACE INTO EXEC_CaseParameter (ExecCaseID, ParamName, ParamValue) VALUES ({0}, {1}, {2})",
                        clsQuery.ToSQLValue(execCaseID), clsQuery.ToSQLValue(row[0]), clsQuery.ToSQLValue(Convert.ToString(row[1]))));
                }
                return tblParams.Rows.Count;
            });
        }

        public void ExecuteSQLScript(string execCaseID, string execTaskID, string taskCategory)
        {
            RunDatabaseTask(execCaseID, execTaskID, taskCategory, "ExecuteSQLScript", true, ctx => ctx.mDstAccess.ExecuteNonQuery(ctx.mScriptOnSrc));
        }

        #region Support Methods
        /// <summary>
        /// The skeleton the operations share: exec task, parameters, credentials, pre-script, the work, final script, log and status
        /// </summary>
        protected void RunDatabaseTask(string execCaseID, string execTaskID, string taskCategory, string actionName, bool needDstDatabase, Func<typDBTaskContext, int> work)
        {
            bool isSucceed = true;
            string errMsg = string.Empty;
            int processedCount = 0;
            typDBTaskContext ctx = new typDBTaskContext { mExecCaseID = execCaseID, mExecTaskID = execTaskID };
            string taskID = string.Empty, taskName = string.Empty;
            int dataVersion = 0;
            // Every failure below lands in one of the catches, and the finally always writes the
            // task status.
            try
            {
                // When the exec task is missing, taskID and taskName stay empty and dataVersion
                // stays 0 in the error log.
                ctx.mTask = new dtBaseOpr(new dtEXECTaskListVw(new typLoginUserInfo()), _CurDataProvider).SearchByID(execTaskID) as dtEXECTaskListVw;
                if (ctx.mTask == null)
                {
                    throw new clsException(actionName, string.Empty, "Invalid ExecTaskID");
                }
                taskID = ctx.mTask.mTaskID;
                taskName = ctx.mTask.mTaskName;
                dataVersion = ctx.mTask.mTaskDataVersion;

                // All three scripts are substituted before any of them runs, so a substitution
                // failure stops the task before anything changes.
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, ctx.mTask.mPreScriptOnDst, ref ctx.mPreScriptOnDst);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, ctx.mTask.mScriptOnSrc, ref ctx.mScriptOnSrc);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, ctx.mTask.mFinScriptOnDst, ref ctx.mFinScriptOnDst);

                // The destination is opened when the operation needs it or when a pre- or final
                // script must run. Otherwise ctx.mDstAccess stays null, and the work must not use
                // it.
                if (needDstDatabase || !string.IsNullOrWhiteSpace(ctx.mPreScriptOnDst) || !string.IsNullOrWhiteSpace(ctx.mFinScriptOnDst))
                {
                    ctx.mDstCred = _ObjResProvider.GetConnectionCredForDatabase(ctx.mTask.mDstDatabaseID, enuAccountCategory.Administrator, enuDataAccessLevel.ReadAndExecuteAndWrite);
                    if (ctx.mDstCred.IsEmpty)
                    {
                        throw new clsException(actionName, ctx.mTask.mDstDatabaseID, "Invalid dst database connection");
                    }
                    ctx.mDstAccess = GetSpeicalDataSourceAccessOpr(ctx.mDstCred);
                }

                if (!string.IsNullOrWhiteSpace(ctx.mPreScriptOnDst))
                {
                    // The data version is checked before each step that changes data, so a task
                    // whose version has moved stops between steps. Steps already done are not
                    // undone.
                    _ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, dataVersion);
                    ctx.mDstAccess.ExecuteNonQuery(ctx.mPreScriptOnDst);
                }

                _ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, dataVersion);
                processedCount = work(ctx);

                if (!string.IsNullOrWhiteSpace(ctx.mFinScriptOnDst))
                {
                    _ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, dataVersion);
                    ctx.mDstAccess.ExecuteNonQuery(ctx.mFinScriptOnDst);
                }
            }
            catch (clsException ex)
            {
                // clsException carries its own action name and data, so the log names the failing
                // step. Other exceptions are logged under the operation's actionName.
                isSucceed = false;
                errMsg = ex.Message;
                Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(), taskCategory, execCaseID, execTaskID, taskID, taskName, ex.mActionName, ex.mActionData,
                    dataVersion, enuTaskStatusCategory.Error.ToString(), ex.Message, 0);
            }
            catch (Exception ex)
            {
                isSucceed = false;
                errMsg = ex.Message;
                Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(), taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, string.Empty,
                    dataVersion, false, errMsg, 0);
            }
            finally
            {
                // If the final script fails after the work returned, the work's count is still
                // stored together with the Error status.
                Update_ExecTask_Status(execTaskID, isSucceed ? enuTaskStatusCategory.Completed : enuTaskStatusCategory.Error, errMsg, processedCount);
                if (isSucceed)
                {
                    // The success log is written only after the status update.
                    Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(), taskCategory, execCaseID, execTaskID, taskID, taskName, actionName, string.Empty,
                        dataVersion, true, string.Format("{0} completed", actionName), processedCount);
                }
            }
        }

        /// <summary>
        /// Source access uses the CONN account with DBAccess level. An empty credential throws
        /// instead of returning.
        /// </summary>
        protected clsDataAccessOpr GetSourceAccess(typDBTaskContext ctx)
        {
            clsConnectionCredential srcCred = _ObjResProvider.GetConnectionCredForDatabase(ctx.mTask.mSrcDatabaseID, enuAccountCategory.CONN, enuDataAccessLevel.DBAccess);
            if (srcCred.IsEmpty)
            {
                throw new clsException("SourceConnection", ctx.mTask.mSrcDatabaseID, "Invalid src database connection");
            }
            return GetSpeicalDataSourceAccessOpr(srcCred);
        }

        /// <summary>
        /// The case's working database (the one CaseClean drops) with the credential of its data source
        /// </summary>
        private clsConnectionCredential GetWorkingDatabaseCred(string execCaseID)
        {
            // Throws when the case is missing or has no working data source.
            dtEXECExecutionVw objCase = new dtBaseOpr(new dtEXECExecutionVw(new typLoginUserInfo()), _CurDataProvider).SearchByID(execCaseID) as dtEXECExecutionVw;
            if (objCase == null || string.IsNullOrWhiteSpace(objCase.mvWkrDataSourceID))
            {
                throw new clsException("WorkingDatabase", execCaseID, "The execution case has no working database.");
            }
            clsConnectionCredential wkrCred = _ObjResProvider.GetConnectionCredForDataSource(objCase.mvWkrDataSourceID, enuAccountCategory.OwnerConnCred, enuDataAccessLevel.SYS_Admin);
            // The database ID and name come from the case and replace those carried by the data
            // source credential.
            wkrCred.DatabaseID = objCase.mExecOnDatabaseID;
            wkrCred.DatabaseName = objCase.mvWkrDatabaseName;
            return wkrCred;
        }

        /// <summary>
        /// Maps a column's .NET type to a SQL column type for CREATE TABLE. UInt32 goes to BIGINT
        /// because its values can exceed the signed INT range. Any type code not listed becomes
        /// TEXT.
        /// </summary>
        private static string GetColumnSQLType(Type dataType)
        {
            switch (Type.GetTypeCode(dataType))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return "INT";
                case TypeCode.Int64:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return "BIGINT";
                case TypeCode.Decimal:
                    return "DECIMAL(28,8)";
                case TypeCode.Single:
                case TypeCode.Double:
                    return "DOUBLE";
                case TypeCode.DateTime:
                    return "DATETIME";
                default:
                    return "TEXT";
            }
        }
        #endregion
    }
}
