namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    public enum enuServiceCategory
    {
        DataFlow,
        ActiveTask,
        ExceptionMonitoring,
        Launchpad,
        MSG,
        SysOpr,
        clsExecuteService
    }

    public enum enuTaskStatusCategory
    {
        Waiting,
        Ready,
        Running,
        Executing = Running,
        PreConditionCheckPassed,
        Ignore,
        Failed,
        Failure,
        Error,
        Succeed,
        Completed,
        Completed_Success,
        Completed_Fail,
        Done,
        HandlingFailed,
        ReportGenerationSuccessful,
        TASK_FULL_DONE,
        TASK_FAIL_DONE
    }

    public enum enuTaskCategory_DataFlow
    {
        CreateDatabaseInstance,
        CreateDatabaseLinkedServer,
        CreateDatabaseObject,
        PreSQLScript,
        CreateTableStructure,
        GrantAccessOperation,
        ReviseParameter,
        ExecuteMergeTable,
        EmailOperation,
        ReportGeneration,
        FileGeneration,
        LogicSwitcher,
        BaseWithSwitch,
        SendMsgToWeiXin,
        FileCopyOperation,
        ConstructedDataOperation,
        ExecuteStoreProcedure,
        FetchDataFromSharedFolder,
        CleanFlowExpiredFile
    }

    public class clsServiceConstants
    {
        public const int c_PreConditionCheck_Passed = 1;
        public const int c_PreConditionCheck_Failed = 0;
        public const int c_PreConditionCheck_Ignore = 2;
    }
}
