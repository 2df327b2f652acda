/*
 * Checks a task's enabled switch conditions in order, and for the first one reported as met, marks
 * the execution task successful and triggers a jump to that condition's target task. LogicSwitch
 * reads the condition rows and calls procEXECConditionCheck on each, then procEXECConditionJumpTo
 * for the match; when nothing matches, the flow continues. Two local flags, jumped and succeeded,
 * decide in the finally block whether the task status still has to be written, so the task ends as
 * Completed_Success or Completed_Fail.
 */
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;
using System;
using System.Collections;

namespace PrilaNor.BISuit.Utilities.Logic
{
    public class clsLogicSwitchOps : clsServiceBasicDataOpr
    {
        /// <summary>
        /// execTaskID is the running task row whose status is updated, taskID selects the switch
        /// conditions, and taskCategory is only passed through to the log calls.
        /// </summary>
        public void LogicSwitch(string execCaseID, string execTaskID,string taskCategory, string taskID)
        {
            #region 变量定义
            bool tmpIsSuccessCompleted = true;
            string tmpExecMessage = string.Empty;
            string tmpActionName = "LogicSwitch";
            // Set only on a match; with tmpIsSuccessCompleted it tells the finally block whether
            // the status was already written.
            bool tmpIsJumpOtherTask = false;
            // Passed unchanged as the retry count to every log call.
            int tmpRetryTimes = -1;
            string tmpSwitchID = string.Empty;
            string tmpSwitchName = string.Empty;
            string tmpJumpToTaskID = string.Empty;
            string tmpTaskNO = string.Empty;
            string tmpTaskName = string.Empty;
            #endregion
            try
            {
                dtPKGTaskConditionSwitchVw tmpSwitchDtVw = new dtPKGTaskConditionSwitchVw(new typLoginUserInfo());
                dtBaseOpr tmpSwitchDtOpr = new dtBaseOpr(tmpSwitchDtVw, _CurDataProvider);
                clsQuery tmpSWConditionQuery = tmpSwitchDtOpr.mCurDataInfo.GetQuerySet();
                // Only non-deleted, enabled conditions of this task are read, in SortIndex order,
                // so the lowest SortIndex that is met wins.
                tmpSWConditionQuery.mWhereSet.AddItem("TaskID", taskID);
                tmpSWConditionQuery.mWhereSet.AddItem("IsDeleted", 0);
                tmpSWConditionQuery.mWhereSet.AddItem("IsEnabled", 1);
                tmpSWConditionQuery.mOrderBySet.AddOrderBy("SortIndex");
                ArrayList tmpTaskSWConditionArrayList = tmpSwitchDtOpr.SearchIntoArrayList(tmpSWConditionQuery);
                if (tmpTaskSWConditionArrayList != null && tmpTaskSWConditionArrayList.Count > 0)
                {
                    for (int tmpConditionIndex = 0; tmpConditionIndex < tmpTaskSWConditionArrayList.Count; tmpConditionIndex++)
                    {
                        Hashtable tmpConditionHashTable = tmpTaskSWConditionArrayList[tmpConditionIndex] as Hashtable;
                        // Overwritten on each pass; after a jump they hold the matched row, whose
                        // name and target task appear in the log text.
                        tmpSwitchID = clsArrayOpr.GetHashTableString(tmpConditionHashTable, "SwitchID");
                        tmpSwitchName = clsArrayOpr.GetHashTableString(tmpConditionHashTable, "SwitchName");
                        tmpJumpToTaskID = clsArrayOpr.GetHashTableString(tmpConditionHashTable, "JumpToTaskID");
                        tmpTaskNO = clsArrayOpr.GetHashTableString(tmpConditionHashTable, "TaskNo");
                        tmpTaskName = clsArrayOpr.GetHashTableString(tmpConditionHashTable, "TaskName");
                        //EXEC_ConditionCheck
                        procEXECConditionCheck tmpprocEXECConditionCheck = new procEXECConditionCheck(_CurDataProvider);
                        tmpprocEXECConditionCheck.mExecCaseID = execCaseID;
                        tmpprocEXECConditionCheck.mTaskID = taskID;
                        tmpprocEXECConditionCheck.mConditionSetID = tmpSwitchID;
                        // The category is fixed to BaseWithSwitch for every condition, whatever
                        // taskCategory holds.
                        tmpprocEXECConditionCheck.mConditionCategory = enuTaskCategory_DataFlow.BaseWithSwitch.ToString();
                        tmpprocEXECConditionCheck.ProcExecute();

                        // Only a Yes result counts; any other result moves on to the next
                        // condition.
                        if (tmpprocEXECConditionCheck.mFinalCheckResult == (int)enuConditionCheckResult.Yes)
                        {
                            tmpIsJumpOtherTask = true;
                            // The status is written here, before the jump, which is why the
                            // finally block skips it after a successful jump.
                            Update_ExecTask_Status(execTaskID, enuTaskStatusCategory.Completed_Success);
                            Record_SvcOpsLog(enuServiceCategory.clsExecuteService.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, tmpActionName, string.Empty, tmpRetryTimes, enuTaskStatusCategory.Completed_Success.ToString(), string.Format("Meet the [{0}] criteria, jump to [{1}]-[{2}]", tmpSwitchName, tmpTaskNO, tmpTaskName));
                            // A blank JumpToTaskID still counts as a match: the task is completed
                            // and the loop stops, but no jump procedure runs.
                            if (!String.IsNullOrWhiteSpace(tmpJumpToTaskID))
                            {
                                procEXECConditionJumpTo tmpJumpToProc = new procEXECConditionJumpTo(_CurDataProvider);
                                tmpJumpToProc.mExecCaseID = execCaseID;
                                tmpJumpToProc.mJumpToTaskID = tmpJumpToTaskID;
                                tmpJumpToProc.ProcExecute();
                            }
                            // Stops at the first match, so later conditions are never checked.
                            break;
                        }
                    }
                }
                // Also reached when the query returns null or no rows.
                if (!tmpIsJumpOtherTask)
                {
                    Record_SvcOpsLog(enuServiceCategory.clsExecuteService.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, tmpActionName, string.Empty, tmpRetryTimes, enuTaskStatusCategory.Completed_Success.ToString(), "Not satisfied condition, still go ahead");
                }
            }
            catch (clsException ex)
            {
                tmpIsSuccessCompleted = false;
                tmpExecMessage = ex.Message;
                // Logs the action name and data carried by clsException instead of "LogicSwitch".
                Record_SvcOpsLog(enuServiceCategory.clsExecuteService.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, ex.mActionName, ex.mActionData, tmpRetryTimes, enuTaskStatusCategory.Completed_Fail.ToString(), ex.Message);
            }
            catch (Exception ex)
            {
                tmpIsSuccessCompleted = false;
                tmpExecMessage = ex.Message;
                Record_SvcOpsLog(enuServiceCategory.clsExecuteService.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, tmpActionName, string.Empty, tmpRetryTimes, false, tmpExecMessage);
            }
            finally
            {
                // 保证最终更新到任务表
                if (!tmpIsJumpOtherTask || !tmpIsSuccessCompleted)
                {
                    // Example: a condition matches, then the jump procedure throws;
                    // tmpIsSuccessCompleted becomes false, so this runs and replaces the
                    // Completed_Success status with Completed_Fail and the error message.
                    Update_ExecTask_Status(execTaskID, tmpIsSuccessCompleted ? enuTaskStatusCategory.Completed_Success : enuTaskStatusCategory.Completed_Fail, tmpExecMessage);
                }
                if (tmpIsSuccessCompleted)
                {
                    // Added after every successful run, matched or not, besides the earlier match
                    // or no-match entry.
                    Record_SvcOpsLog(enuServiceCategory.clsExecuteService.ToString(), taskCategory, execCaseID, execTaskID, taskID, string.Empty, tmpActionName, string.Empty, tmpRetryTimes, true, "Logic Switch Completed");
                }
            }
        }
    }
}
