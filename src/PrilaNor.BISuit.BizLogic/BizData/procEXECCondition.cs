/*
 * Logic switches of an execution case. procEXECConditionCheck looks up a switch script, fills in
 * the case parameters through clsExecutionProvider, and runs it on the same data provider to set
 * mFinalCheckResult. procEXECConditionJumpTo marks the waiting tasks sorted before a target task
 * as skipped, so Register_NextStepTask moves on from there. Both need their public fields set
 * before ProcExecute.
 */
using System;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;

namespace PrilaNor.BISuit.BizLogic.BizData
{
    /// <summary>
    /// Integer values stored in mFinalCheckResult.
    /// </summary>
    public enum enuConditionCheckResult
    {
        No = 0,
        Yes = 1
    }

    /// <summary>
    /// Evaluates a switch condition of the case: its ConditionScript, with the case's parameters replaced, runs on the
    /// platform database; a result other than empty, NULL or 0 means Yes
    /// </summary>
    public class procEXECConditionCheck
    {
        private clsDataAccessOpr _CurDataProvider = null;
        public string mExecCaseID = string.Empty;
        public string mTaskID = string.Empty;
        public string mConditionSetID = string.Empty;
        public string mConditionCategory = string.Empty;
        public int mFinalCheckResult = (int)enuConditionCheckResult.No;

        public procEXECConditionCheck(clsDataAccessOpr dataProvider)
        {
            _CurDataProvider = dataProvider;
        }

        public void ProcExecute()
        {
            string conditionScript = Convert.ToString(_CurDataProvider.ExecuteScalar(string.Format(
                "SELECT ConditionScript FROM PKG_TaskConditionSwitch WHERE SwitchID = {0} AND TaskID = {1}",
                clsQuery.ToSQLValue(mConditionSetID), clsQuery.ToSQLValue(mTaskID))));
            // Reset before the early return, so a missing or blank script leaves No even when the
            // object ran before.
            mFinalCheckResult = (int)enuConditionCheckResult.No;
            if (string.IsNullOrWhiteSpace(conditionScript))
            {
                return;
            }
            // The same variable is source and ref target; the source is read before the result is
            // written. Names the case doesn't define stay as {@Name} text, and this overload drops
            // the missing-parameter report.
            new clsExecutionProvider(_CurDataProvider).ParseSQLScriptByCustomizedParameters(mExecCaseID, conditionScript, ref conditionScript);
            string result;
            try
            {
                result = Convert.ToString(_CurDataProvider.ExecuteScalar(conditionScript)).Trim();
            }
            catch (Exception ex)
            {
                throw new clsException("ConditionCheck", mConditionSetID, ex);
            }
            // The test is on the trimmed text of the first value. NULL or no row gives an empty
            // string and No, and "0" gives No, while "1", "00" or "abc" give Yes.
            if (result.Length > 0 && result != "0")
            {
                mFinalCheckResult = (int)enuConditionCheckResult.Yes;
            }
        }
    }

    /// <summary>
    /// Makes the case go on at JumpToTaskID: the waiting tasks before it are skipped
    /// </summary>
    public class procEXECConditionJumpTo
    {
        private clsDataAccessOpr _CurDataProvider = null;
        public string mExecCaseID = string.Empty;
        public string mJumpToTaskID = string.Empty;

        public procEXECConditionJumpTo(clsDataAccessOpr dataProvider)
        {
            _CurDataProvider = dataProvider;
        }

        public void ProcExecute()
        {
            string caseID = clsQuery.ToSQLValue(mExecCaseID);
            // Example: with waiting tasks at SortIndex 1, 2 and 4 and the target at 3, tasks 1 and
            // 2 become skipped with status Ignore and 4 is untouched. Tasks not Waiting keep their
            // state. A target TaskID absent from the case joins no row, so nothing changes.
            _CurDataProvider.ExecuteNonQuery(string.Format(
                "UPDATE EXEC_Task t JOIN EXEC_Task j ON j.ExecCaseID = t.ExecCaseID AND j.TaskID = {1} " +
                "SET t.IsSkipped = 1, t.TaskStatus = 'Ignore' WHERE t.ExecCaseID = {0} AND t.TaskStatus = 'Waiting' AND t.SortIndex < j.SortIndex",
                caseID, clsQuery.ToSQLValue(mJumpToTaskID)));
        }
    }
}
