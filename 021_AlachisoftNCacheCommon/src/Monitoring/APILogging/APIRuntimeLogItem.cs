using System;
using System.Collections;

namespace Alachisoft.NCache.Common.Monitoring.APILogging
{
    /// <summary>
    /// One logged API call; the message is the text of the exception it ended with, if any.
    /// </summary>
    [Serializable]
    public class APIRuntimeLogItem
    {
        public APIRuntimeLogItem(string exceptionMessage)
        {
            ExceptionMessage = exceptionMessage;
        }

        public string ExceptionMessage { get; set; }

        /// <summary>The server that logged the call.</summary>
        public string InstanceID { get; set; }
        public string ClientID { get; set; }
        public string ClientNode { get; set; }
        public DateTime GeneratedTime { get; set; }
        public TimeSpan ExecutionTime { get; set; }
        public string MethodName { get; set; }
        /// <summary>The call's arguments by parameter name.</summary>
        public Hashtable RuntimeParameters { get; set; }
    }
}
