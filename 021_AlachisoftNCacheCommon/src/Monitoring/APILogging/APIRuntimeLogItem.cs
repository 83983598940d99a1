using System;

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
    }
}
