using System;

namespace PrilaNor.BISuit.Framework
{
    public class clsException : Exception
    {
        public string mActionName = string.Empty;
        public string mActionData = string.Empty;

        public clsException(string actionName, string actionData, string message)
            : base(message)
        {
            mActionName = actionName;
            mActionData = actionData;
        }

        public clsException(string actionName, string actionData, Exception innerException)
            : base(innerException.Message, innerException)
        {
            mActionName = actionName;
            mActionData = actionData;
        }
    }
}
