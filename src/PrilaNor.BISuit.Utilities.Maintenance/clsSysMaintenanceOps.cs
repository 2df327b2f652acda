/*
 * Deletes completed execution cases that are older than a task's retention period. CaseClean reads
 * CaseDBKeepDays for the given task and selects executions that are flagged
 * IsDeleteAfterCompleted, not yet deleted, Done, and last updated before the cutoff date. It hands
 * those rows to LogicDeleteExecutionCase, which drops each case's workspace database when one
 * exists and then marks the execution row and its database record as deleted. CaseClean logs the
 * outcome and sets the execution task's status in its finally block.
 */
using System;
using System.Collections;

using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.BizLogic.DBHelper;
using PrilaNor.BISuit.BizLogic.BizData;

namespace PrilaNor.BISuit.Utilities.Maintenance
{
    /// <summary>
    /// Relies on _CurDataProvider, _ObjResProvider, Record_SvcOpsLog and Update_ExecTask_Status,
    /// which are inherited from clsServiceBasicDataOpr.
    /// </summary>
    public class clsSysMaintenanceOps: clsServiceBasicDataOpr
    {
        /// <summary>
        /// Clean the Execution Case Work Space
        /// </summary>
        /// <param name="execCaseID"></param>
        /// <param name="execTaskID"></param>
        /// <param name="taskCategory"></param>
        /// <param name="taskID"></param>
        public void CaseClean(string execCaseID, string execTaskID, string taskCategory, string taskID)
        {
            // Decides in the finally block whether the task ends as Done or Error and whether the
            // completion log entry is written.
            bool blnResult = true;
            string strErrorMsg = string.Empty;

            string strActionType = "SYS_CaseClean";
            // Stays -1 because this job makes no HTTP call; it is only passed through to the log.
            int intHttpStatusCode = -1;

            int iKeepDays = 0;
            int iDropCount = 0;

            try
            {
                dtBaseOpr objTask = new dtBaseOpr(new dtPKGTaskConfigure(new typLoginUserInfo()), _CurDataProvider);
                clsQuery clsSearchQ = objTask.mCurDataInfo.GetQuerySet();
                clsSearchQ.mWhereSet.AddItem(dtPKGTaskConfigure.enuDBColumns.TaskID.ToString(), taskID);
                ArrayList arrlist = objTask.SearchIntoArrayList(clsSearchQ);
                // If no configuration row exists for taskID, nothing is deleted and the run is
                // still logged as Done with a count of 0.
                if (arrlist != null && arrlist.Count > 0)
                {
                    // Only the first matching configuration row is read.
                    iKeepDays = clsArrayOpr.GetHashTableInt(arrlist[0] as Hashtable,dtPKGTaskConfigure.enuDBColumns.CaseDBKeepDays.ToString());

                    dtBaseOpr objExec = new dtBaseOpr(new dtEXECExecution(new typLoginUserInfo()), _CurDataProvider);
                    clsSearchQ = objExec.mCurDataInfo.GetQuerySet();
                    clsSearchQ.mSelectSet.AddSelItem(dtEXECExecution.enuDBColumns.ExecCaseID.ToString());
                    clsSearchQ.mWhereSet.AddItem(dtEXECExecution.enuDBColumns.IsDeleteAfterCompleted.ToString(), 1);
                    clsSearchQ.mWhereSet.AddItem(dtEXECExecution.enuDBColumns.IsDeleted.ToString(), 0);
                    clsSearchQ.mWhereSet.AddItem(dtEXECExecution.enuDBColumns.CaseStatus.ToString(), enuTaskStatusCategory.Done.ToString());
                    // The cutoff is today minus iKeepDays, formatted as yyyy-MM-dd with the
                    // invariant culture, so the time of day is dropped. With 7 the cutoff is the
                    // date seven days ago; with 0 it is today's date.
                    clsSearchQ.mWhereSet.AddItem(dtEXECExecution.enuDBColumns.LastUpdateTime.ToString(), enuSQLCompare.LessThan, DateTime.Now.AddDays(iKeepDays* (-1)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

                    arrlist = objExec.SearchIntoArrayList(clsSearchQ);
                    iDropCount = LogicDeleteExecutionCase(arrlist);
                }

                // Records the number of cases actually marked deleted, which can be fewer than the
                // rows found.
                this.Record_SvcOpsLog(enuServiceCategory.SysOpr.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, strActionType,"", intHttpStatusCode, enuTaskStatusCategory.Done.ToString(), string.Empty, iDropCount);

            }
            catch (clsException ex)
            {
                // Failures raised inside LogicDeleteExecutionCase arrive here, and their action
                // name and data are logged instead of the CaseClean action.
                blnResult = false;
                strErrorMsg = ex.Message;

                this.Record_SvcOpsLog(enuServiceCategory.SysOpr.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, ex.mActionName, ex.mActionData, intHttpStatusCode, enuTaskStatusCategory.Error.ToString(), ex.Message, 0);                

            }
            catch (Exception excp)
            {
                blnResult = false;
                strErrorMsg = excp.Message;
                this.Record_SvcOpsLog(enuServiceCategory.SysOpr.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, strActionType, string.Empty, intHttpStatusCode, false, strErrorMsg, 0);
            }
            finally
            {
                // Runs on success and on failure. Exceptions are not rethrown, so callers learn of
                // a failure only through this status and the log.
                this.Update_ExecTask_Status(execTaskID, blnResult == true ? enuTaskStatusCategory.Done : enuTaskStatusCategory.Error, strErrorMsg, 0);

                if (blnResult == true)
                {
                    this.Record_SvcOpsLog(enuServiceCategory.SysOpr.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, strActionType, string.Empty, intHttpStatusCode, true, "Execution Case Clean Completed", 0);
                }
            }

        }

        /// <summary>
        /// Logic Delete Execution Case,and clean the related workspace 
        /// </summary>
        /// <param name="arrList"></param>
        /// <returns></returns>
        private int LogicDeleteExecutionCase(ArrayList arrList)
        {
            // Counts only cases whose execution and database records were both updated.
            int iDropCount = 0;
            string strExecCaseID = string.Empty;

            bool blnResult = true;
            string strResult = string.Empty;

            // A null or empty list returns 0 without touching any data.
            if (arrList != null && arrList.Count>0)
            {
                // One try covers the whole loop, so the first failure stops the remaining cases.
                // Cases already marked before the failure stay marked.
                try
                {

                    foreach (object objItem in arrList)
                    {
                        // Rows without an ExecCaseID are skipped.
                        strExecCaseID = clsArrayOpr.GetHashTableString((Hashtable)objItem, dtEXECExecution.enuDBColumns.ExecCaseID.ToString());
                        if (string.IsNullOrEmpty(strExecCaseID) == true)
                        {
                            continue;
                        }

                        // Reloads the case from the view to get its current status and its
                        // workspace server and database details.
                        dtEXECExecutionVw objExecution = new dtBaseOpr(new dtEXECExecutionVw(new typLoginUserInfo()), _CurDataProvider).SearchByID(strExecCaseID) as dtEXECExecutionVw;
                        // Reset for each case so a result from the previous case cannot block this
                        // one.
                        blnResult = true;

                        // Rechecks the status, skipping cases that are no longer Done when
                        // reloaded.
                        if (string.Equals(objExecution.mCaseStatus, enuTaskStatusCategory.Done.ToString()) == false)
                        {
                            continue;
                        }

                        #region [drop  workspace database]

                        // drop created workspace database
                        if (string.IsNullOrEmpty(objExecution.mvWkrDataSourceID) == false)
                        {
                            // Requests owner credentials at SYS_Admin access for the working
                            // server, which are needed to drop a database.
                            clsConnectionCredential cred = _ObjResProvider.GetConnectionCredForDataSource(
                                                            objExecution.mvWkrDataSourceID,
                                                            enuAccountCategory.OwnerConnCred,
                                                            enuDataAccessLevel.SYS_Admin);

                            // A missing credential throws, which ends the loop for all remaining
                            // cases.
                            if (cred.IsEmpty == true)
                            {
                                throw new Exception("Can't found the credential info for Working Server:" + objExecution.mvWkrDataSourceName);
                            }
                            // Points the credential at the case's workspace database before the
                            // existence check and the drop.
                            cred.DatabaseID = objExecution.mExecOnDatabaseID;
                            cred.DatabaseName = objExecution.mvWkrDatabaseName;

                            // If the database no longer exists, blnResult stays true and the
                            // records are still marked deleted.
                            if (clsDBHelper.CheckDatabaseExisting(cred, objExecution.mvWkrDatabaseName) == true)
                            {
                                // If the drop returns false, neither record is updated and the
                                // case is not counted, so a later run can select it again.
                                blnResult = clsDBHelper.DeleteDBInstance(cred, ref strResult);
                            }
                        }

                        #endregion

                        #region [ logic detele execution data and database instance ]

                        // Reached for Done cases with no workspace, with an already-missing
                        // database, or after a successful drop.
                        if (blnResult == true)
                        {
                            // logic delete execution data
                            dtBaseOpr objOpr = new dtBaseOpr(new dtEXECExecution(new typLoginUserInfo()), _CurDataProvider);
                            clsQuery clsUpdateQ = objOpr.mCurDataInfo.GetQuerySet();
                            // This is a soft delete: the row stays, with IsDeleted set to 1, an
                            // empty DeletedByID and the current time.
                            clsUpdateQ.mUpdateSet.AddItem(dtEXECExecution.enuDBColumns.IsDeleted.ToString(), 1D);
                            clsUpdateQ.mUpdateSet.AddItem(dtEXECExecution.enuDBColumns.DeletedByID.ToString(), "");
                            clsUpdateQ.mUpdateSet.AddItem(dtEXECExecution.enuDBColumns.DeletedDate.ToString(), clsDateTimeOpr.GetFullDateTime());
                            clsUpdateQ.mWhereSet.AddItem(dtEXECExecution.enuDBColumns.ExecCaseID.ToString(), strExecCaseID);
                            objOpr.Update(clsUpdateQ);

                            // logic delete execution database instance
                            objOpr = new dtBaseOpr(new dtCOMMDatabase(new typLoginUserInfo()), _CurDataProvider);
                            clsUpdateQ = objOpr.mCurDataInfo.GetQuerySet();
                            clsUpdateQ.mUpdateSet.AddItem(dtCOMMDatabase.enuDBColumns.IsDeleted.ToString(), 1D);
                            clsUpdateQ.mUpdateSet.AddItem(dtCOMMDatabase.enuDBColumns.SYS_UpdatedBy.ToString(), "");
                            clsUpdateQ.mUpdateSet.AddItem(dtCOMMDatabase.enuDBColumns.SYS_UpdatedTime.ToString(), clsDateTimeOpr.GetFullDateTime());
                            clsUpdateQ.mWhereSet.AddItem(dtCOMMDatabase.enuDBColumns.DatabaseID.ToString(), objExecution.mExecOnDatabaseID);
                            objOpr.Update(clsUpdateQ);

                            iDropCount = iDropCount + 1;
                        }

                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    blnResult = false;
                    strResult = ex.Message;
                    // Wraps the error with the action name and the case ID being processed when it
                    // failed, for CaseClean's clsException handler.
                    throw new clsException("LogicDeleteExecutionCase", strExecCaseID, ex);
                }
            }

            // Returns 0 when the list was empty or no case could be marked.
            return iDropCount;

        }
    }
}
