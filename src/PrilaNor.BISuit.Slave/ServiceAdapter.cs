/*
 * Runs one data-flow task step on this node when it is called through
 * IDataFlowTaskServiceContract. The category string is checked against enuTaskCategory_DataFlow.
 * The execution task is then marked Running under a process-wide lock, so a concurrent repeat call
 * for the same task is turned away. Next the case's pre-condition is checked, and the call is sent
 * to the provider that matches the category. Outcomes are logged through the instance's
 * clsServiceBasicDataOpr. For every request that is not a duplicate, the finally block releases
 * the invocation item and then either registers the next step or marks the task Failed.
 */
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.Framework;
using PrilaNor.BISuit.Service.Interface;
using PrilaNor.BISuit.Utilities.Database;
using PrilaNor.BISuit.Utilities.Email;
using PrilaNor.BISuit.Utilities.Excel;
using PrilaNor.BISuit.Utilities.File;
using PrilaNor.BISuit.Utilities.Logic;
using PrilaNor.BISuit.Utilities.Maintenance;
using PrilaNor.BISuit.Utilities.WeChat;
using System;
using System.Threading.Tasks;

namespace PrilaNor.BISuit.Slave
{
    public class ServiceAdapter : IDataFlowTaskServiceContract
    {
        /// <summary>
        /// Because this is static, one lock covers the status check-and-set across every
        /// ServiceAdapter instance in this process; it does not coordinate separate processes.
        /// </summary>
        private static object objLock = new object();
        /// <summary>
        /// Each adapter instance has its own data-access helper. It is used for status checks,
        /// logging, release and next-step registration.
        /// </summary>
        clsServiceBasicDataOpr _objBiz = new clsServiceBasicDataOpr();
        /// <summary>
        /// Nothing is returned. Results appear only through log rows and the execution task's
        /// status. taskID goes to the pre-condition check, to the logic switch, to file copy and to
        /// case cleanup.
        /// </summary>
        public void InvokeDataFlowTask(string taskCategory, string execCaseID, string execTaskID, string taskID)
        {
            #region Local Variable Declaration
            // This starts true, so paths that reach SysExit without an exception, including
            // Ignore, count as success in the finally block.
            bool _processStatus = true;
            // When this is true, the finally block skips all cleanup, which leaves the task that
            // is already running untouched.
            bool _duplicationCheck = false;
            string _conditionMsg = string.Empty;
            string _contentData = string.Empty;
            #endregion Local Variable Declaration

            #region Service Invocation Logic
            try
            {
                // With a string argument, Enum.IsDefined matches member names exactly, including
                // case. A numeric string or a different casing therefore falls through to the "Not
                // defined" exception.
                if (Enum.IsDefined(typeof(enuTaskCategory_DataFlow), taskCategory) == true)
                {
                    enuTaskCategory_DataFlow _enuTaskCat = (enuTaskCategory_DataFlow)Enum.Parse(typeof(enuTaskCategory_DataFlow), taskCategory);

                    #region Duplication Check
                    // The status check and the Running update share one lock. Without it, two
                    // concurrent requests for the same execution task could both see a status
                    // other than Running and both proceed.
                    lock (objLock)
                    {
                        if (_objBiz.Check_ExecTask_CurrentStatus(execTaskID) == enuTaskStatusCategory.Running)
                        {
                            _duplicationCheck = true;
                        }
                        else
                        {
                            //Update Execution Task's Status
                            _objBiz.Update_ExecTask_Status(execTaskID, enuTaskStatusCategory.Running);
                        }
                    }

                    // A duplicate is only logged as a warning. It does not count as a failure, and
                    // the task's status is left as it is.
                    if (_duplicationCheck == true)
                    {
                        _objBiz.Record_SvcOpsWarning(enuServiceCategory.DataFlow.ToString(),
                      taskCategory, execCaseID,
                      execTaskID,
                      string.Empty,
                      string.Empty,
                      "DuplicationCheck",
                      string.Empty,
                      -1,
                      "The execution task is running, current request will be cancelled.");
                        // The jump stays inside the try block, so the finally block still runs,
                        // but with _duplicationCheck set to true it does nothing.
                        goto SysExit;
                    }
                    #endregion Duplication Check

                    #region Precondition Check
                    //先检查当前步骤的Pre-Condition, (边界安全控制）
                    int _preConditionResult = _objBiz.Check_ExecutionCase_PreCondition(execCaseID, taskID, out _conditionMsg, 0);

                    // On failure the condition message goes only to the log. _contentData stays
                    // empty, so the Failed status set in the finally block carries an empty
                    // message.
                    if (_preConditionResult == clsServiceConstants.c_PreConditionCheck_Failed)
                    {
                        _processStatus = false;

                        _objBiz.Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(),
                         taskCategory, execCaseID,
                         execTaskID,
                         taskID,
                         string.Empty,
                         "PreConditionCheck",
                         "PreCondition Failed",
                         -1,
                         enuTaskStatusCategory.Failed.ToString(),
                         _conditionMsg, 0);

                        goto SysExit;
                    }

                    // Ignore counts as success. The task is marked Ignore here, and because
                    // _processStatus stays true, the finally block still registers the next step.
                    if (_preConditionResult == clsServiceConstants.c_PreConditionCheck_Ignore)
                    {
                        _processStatus = true;

                        _objBiz.Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(),
                         taskCategory, execCaseID,
                         execTaskID,
                         taskID,
                         string.Empty,
                         "PreConditionCheck",
                         "Ignore the action",
                         -1,
                         enuTaskStatusCategory.Ignore.ToString(),
                         _conditionMsg, 0);

                        _objBiz.Update_ExecTask_Status(execTaskID, enuTaskStatusCategory.Ignore, _conditionMsg);
                        goto SysExit;
                    }

                    // This is reached only when the result is neither the Failed constant nor the
                    // Ignore constant; any other value passes the check.
                    _objBiz.Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(),
                           taskCategory, execCaseID,
                           execTaskID,
                           taskID,
                           string.Empty,
                           "PreConditionCheck",
                           string.Empty,
                           -1,
                           enuTaskStatusCategory.PreConditionCheckPassed.ToString(),
                           "Past the Pre-Condition", 0);
                    #endregion Precondition Check

                    // Each case creates a new provider and passes it the case and task IDs. A
                    // defined category that has no case here throws, so it is logged and the task
                    // is marked Failed.
                    switch (_enuTaskCat)
                    {
                        #region Database DDL Operation
                        //create database;
                        case enuTaskCategory_DataFlow.CreateDatabaseInstance:
                            clsDatabaseProvider _dbMgr = new clsDatabaseProvider();
                            _dbMgr.CreateDBInstance(execCaseID, execTaskID);
                            break;
                        //create database linked server
                        case enuTaskCategory_DataFlow.CreateDatabaseLinkedServer:
                            clsDatabaseProvider _dbMgr1 = new clsDatabaseProvider();
                            _dbMgr1.CreateDBLinkedServer(execCaseID, execTaskID);
                            break;

                        //Create DB Script
                        case enuTaskCategory_DataFlow.CreateDatabaseObject:
                            clsDatabaseProvider _dbMgr3 = new clsDatabaseProvider();
                            _dbMgr3.CreateDBScript(execCaseID, execTaskID);
                            break;

                        //Create Pre SQL
                        case enuTaskCategory_DataFlow.PreSQLScript:
                            clsDatabaseProvider _dbMgr4 = new clsDatabaseProvider();
                            _dbMgr4.CreatePreSQLScript(execCaseID, execTaskID);
                            break;

                        //Create Table by the Staging Structure
                        case enuTaskCategory_DataFlow.CreateTableStructure:
                            clsDatabaseProvider _dbMgr2 = new clsDatabaseProvider();
                            _dbMgr2.CreateTableStructure(execCaseID, execTaskID);
                            break;

                        //Grant Access Operation for created instance


                        case enuTaskCategory_DataFlow.GrantAccessOperation:
                            clsDatabaseProvider _dbMgr5 = new clsDatabaseProvider();
                            _dbMgr5.GrantAccessForDBInstance(execCaseID, execTaskID);
                            break;
                        #endregion Database DDL Operation
                        case enuTaskCategory_DataFlow.ReviseParameter:
                            clsDatabaseProvider _dbMgr6 = new clsDatabaseProvider();
                            _dbMgr6.ReviseParameter(execCaseID, execTaskID, taskCategory);
                            break;
                        case enuTaskCategory_DataFlow.ExecuteMergeTable:
                            clsDatabaseProvider _dbMgr7 = new clsDatabaseProvider();
                            _dbMgr7.ExecuteSQLScript(execCaseID, execTaskID, taskCategory);
                            break;
                        case enuTaskCategory_DataFlow.EmailOperation:
                            clsEmailOps _emailMgr = new clsEmailOps();
                            _emailMgr.SendEmail(execCaseID, execTaskID, taskCategory);
                            break;
                        case enuTaskCategory_DataFlow.ReportGeneration:
                            clsGeneratorOps _operator = new clsGeneratorOps();
                            _operator.GenerateReport(execCaseID, execTaskID, taskCategory);
                            break;
                        case enuTaskCategory_DataFlow.LogicSwitcher:
                            clsLogicSwitchOps _logicMaster = new clsLogicSwitchOps();
                            _logicMaster.LogicSwitch(execCaseID, execTaskID, taskCategory, taskID);
                            break;
                        case enuTaskCategory_DataFlow.SendMsgToWeiXin:
                            clsWeiXinOps _wxMgr = new clsWeiXinOps();
                            _wxMgr.DispatchToWx(execCaseID, execTaskID, taskCategory);
                            break;
                        case enuTaskCategory_DataFlow.FileCopyOperation:
                            clsFileCopyOps _fileCopyMgr = new clsFileCopyOps();
                            _fileCopyMgr.FileCopy(execCaseID, execTaskID, taskCategory, taskID);
                            break;
                        case enuTaskCategory_DataFlow.ConstructedDataOperation:
                        // Both categories go to the same FetchFromDatabase call, and the category
                        // string is passed along unchanged.
                        case enuTaskCategory_DataFlow.ExecuteStoreProcedure:
                            clsFetchDBProvider _constructDataProvider = new clsFetchDBProvider();
                            _constructDataProvider.FetchFromDatabase(execCaseID, execTaskID, taskCategory);
                            break;
                        case enuTaskCategory_DataFlow.FetchDataFromSharedFolder:
                            clsFetchDBProvider _fetchDataProvider = new clsFetchDBProvider();
                            _fetchDataProvider.FetchDataFromShareFolder(execCaseID, execTaskID, taskCategory);
                            break;
                        case enuTaskCategory_DataFlow.CleanFlowExpiredFile:
                            clsSysMaintenanceOps _maintenanceMgr = new clsSysMaintenanceOps();
                            _maintenanceMgr.CaseClean(execCaseID, execTaskID, taskCategory, taskID);
                            break;
                        default:
                            // The category exists in the enum but this node does not handle it. It
                            // is caught below like any other clsException.
                            throw new clsException("InvokeDataFlowTask", taskCategory, "Not supported the task category on current Service Slave Node");
                    }
                    
                }
                else
                {
                    // An unknown category string ends here, before the lock, so the task was never
                    // marked Running. The finally block still releases the item and marks the task
                    // Failed.
                    throw new clsException("InvokeDataFlowTask", taskCategory, "Not defined Task Category.");
                }

                // This label is shared by the early exits. Returning here rather than leaving the
                // method directly keeps the cleanup in the finally block.
                SysExit:
                return;
            }
            catch (clsException ex)
            {
                // The clsException carries the action name and data it was created with, so the
                // log row names the step that failed.
                _processStatus = false;
                _contentData = ex.Message;
                _objBiz.Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(),
                            taskCategory, execCaseID,
                            execTaskID,
                            string.Empty,
                            string.Empty,
                            ex.mActionName,
                            ex.mActionData,
                            -1,
                            enuTaskStatusCategory.Failed.ToString(),
                            ex.Message, 0);
                return;
            }
            catch (Exception ex)
            {
                _processStatus = false;
                _contentData = ex.Message;
                // Any other exception is logged under the action "ServiceFulfill", with the
                // category as action data. This call passes false where the other calls pass a
                // status string.
                _objBiz.Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(),
                             taskCategory, execCaseID,
                             execTaskID,
                             string.Empty,
                             string.Empty,
                             "ServiceFulfill",
                             taskCategory,
                             -1,
                             false,
                             _contentData, 0);
                return;
            }
            finally
            {
                //release the invocation tag
                if (_duplicationCheck == false)
                {
                    //RQ-0270 - Update of Service Flow (Service Node Invocation Optimization).
                    _objBiz.Release_Service_Invoke_Item(execCaseID, execTaskID);

                    // This runs for every request that is not a duplicate, after the invocation
                    // item has been released. On success it registers the case's next step; its
                    // out parameter overwrites _contentData.
                    if (_processStatus == true)
                    {
                        //如果成功，需要触发下一个步骤。如果在方法中间发现的异常，则方法直接返回
                        _objBiz.Register_NextStepTask(execCaseID, out _contentData, 0);
                    }
                    else
                    {
                        // Failure records the Failed status with _contentData. That value holds
                        // the exception message, or is empty after a failed pre-condition.
                        _objBiz.Update_ExecTask_Status(execTaskID, enuTaskStatusCategory.Failed, _contentData);
                    }
                }
            }
            #endregion Service Invocation Logic
        }

        /// <summary>
        /// This method always throws, so system tasks are not handled on this node.
        /// </summary>
        public void InvokeSystemTask(string taskCategory)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Does nothing and returns at once; a call that completes shows only that the service
        /// answered.
        /// </summary>
        public void Touch()
        {
            return;
        }
    }


}
