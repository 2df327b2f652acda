using System.ServiceModel;

namespace PrilaNor.BISuit.Service.Interface
{
    [ServiceContract]
    public interface IDataFlowTaskServiceContract
    {
        [OperationContract]
        void InvokeDataFlowTask(string taskCategory, string execCaseID, string execTaskID, string taskID);

        /// <summary>
        /// Unlike InvokeDataFlowTask, a system task is named by its category alone, with no case or
        /// task IDs.
        /// </summary>
        [OperationContract]
        void InvokeSystemTask(string taskCategory);

        [OperationContract]
        void Touch();
    }
}
