/*
 * Publishes client log messages as four events, one per severity: Critical, Informational, Error
 * and Verbose. Each takes process id, module, message and cache id, and writes them in that order
 * under its own id.
 */
using System.Diagnostics.Tracing;

using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Common.Tracing.Client
{
    [EventSource(Name = "Alachisoft.NCache.Client")]
    public class ClientEventSource : EventSourceBase
    {
        #region Log
        [Event(1, Level = EventLevel.Critical, Message = "Log-critical")]
        public void CriticalLog(string processId, string module, string message, string cacheId)
        {
            // WriteEvent has no typed overload for four strings, so this call uses the params
            // object[] form. The id passed must stay equal to the attribute's 1.
            WriteEvent(1, processId, module, message, cacheId);
        }

        [Event(2, Level = EventLevel.Informational, Message = "Log-Info")]
        public void InfolLog(string processId, string module, string message, string cacheId)
        {
            WriteEvent(2, processId, module, message, cacheId);
        }

        [Event(3, Level = EventLevel.Error, Message = "Log-Error")]
        public void ErrorlLog(string processId, string module, string message, string cacheId)
        {
            WriteEvent(3, processId, module, message, cacheId);
        }

        [Event(4, Level = EventLevel.Verbose, Message = "Log-Debug")]
        public void DebuglLog(string processId, string module, string message, string cacheId)
        {
            WriteEvent(4,processId, module, message, cacheId);
        }
        #endregion
    }
}
