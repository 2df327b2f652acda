/*
 * Record classes over dtInfo for execution cases and their tasks, keyed by ExecTaskID or
 * ExecCaseID. Check_ExecutionCase_PreCondition reads dtEXECExecutionVw's public fields after
 * dtBaseOpr.SearchByID fills them. dtEXECTask supplies the query set that UpdateExecTask fills
 * with column values.
 */
using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.BizLogic.BizData
{
    public class dtEXECTaskListVw : dtInfo
    {
        /// <summary>
        /// Fields for one task row of a case: identifiers, status, data version, source and
        /// destination database and table IDs, three script texts, and several mv-prefixed name
        /// fields.
        /// </summary>
        public string mExecTaskID = string.Empty;
        public string mExecCaseID = string.Empty;
        public string mTaskID = string.Empty;
        public string mTaskNo = string.Empty;
        public string mTaskName = string.Empty;
        public string mTaskStatus = string.Empty;
        /// <summary>
        /// Data version of the task design, the kind of value CheckExecTaskDataVersionIsAligned
        /// compares with PKG_TaskConfigure.DataVersion, throwing when they differ.
        /// </summary>
        public int mTaskDataVersion = 0;
        public string mSrcDatabaseID = string.Empty;
        public string mDstDatabaseID = string.Empty;
        public string mDstDataTableID = string.Empty;
        public string mPreScriptOnDst = string.Empty;
        public string mScriptOnSrc = string.Empty;
        public string mFinScriptOnDst = string.Empty;
        public string mvSrcDataSourceID = string.Empty;
        public string mvSrcDatabaseName = string.Empty;
        public string mvDstDatabaseName = string.Empty;
        public string mvDstDataTableName = string.Empty;

        public dtEXECTaskListVw(typLoginUserInfo loginUser) : base(loginUser, "ExecTaskID") { }
    }

    public class dtEXECTask : dtInfo
    {
        public dtEXECTask(typLoginUserInfo loginUser) : base(loginUser, "ExecTaskID") { }
    }

    public class dtEXECExecution : dtInfo
    {
        public enum enuDBColumns
        {
            ExecCaseID,
            CaseStatus,
            ExecOnDatabaseID,
            IsDeleteAfterCompleted,
            IsDeleted,
            DeletedByID,
            DeletedDate,
            LastUpdateTime
        }

        public dtEXECExecution(typLoginUserInfo loginUser) : base(loginUser, "ExecCaseID") { }
    }

    public class dtEXECExecutionVw : dtInfo
    {
        public string mExecCaseID = string.Empty;
        /// <summary>
        /// Check_ExecutionCase_PreCondition compares this text with enuTaskStatusCategory.Failed
        /// and Done and refuses the case on either.
        /// </summary>
        public string mCaseStatus = string.Empty;
        public string mExecOnDatabaseID = string.Empty;
        /// <summary>
        /// Any value above 0 marks the case deleted, and Check_ExecutionCase_PreCondition then
        /// reports it as invalid.
        /// </summary>
        public int mIsDeleted = 0;
        public string mvWkrDataSourceID = string.Empty;
        public string mvWkrDataSourceName = string.Empty;
        public string mvWkrDatabaseName = string.Empty;

        public dtEXECExecutionVw(typLoginUserInfo loginUser) : base(loginUser, "ExecCaseID") { }
    }
}
