/*
 * Traces client query-index activity with two events. Both fall back to the shared client cache id
 * when the caller leaves theirs out.
 */
using System.Diagnostics.Tracing;
using Alachisoft.NCache.Common.Monitoring;


namespace Alachisoft.NCache.Common.Tracing.Client
{
    [EventSource(Name = "Alachisoft.NCache.Client/QueryIndex")]
    public class ClientQueryIndexEventSource : EventSourceBase
    {
        public ClientQueryIndexEventSource() : base() { }

        /// <summary>
        /// Read on each call, so later changes to ClientTracer.CacheId show up in later events.
        /// </summary>
        public static string CacheId { get { return ClientTracer.CacheId; } }

        [Event(1, Level = EventLevel.Informational, Message = "Received-Result-Set")]
        public void ReceivedResultSet(string details, string cacheId = "")
        {
            // Null or empty selects the fallback. ReceivedResultSet("r") writes
            // ClientTracer.CacheId, while ReceivedResultSet("r", "c1") writes c1.
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(1, details, cacheId);
        }
        
        [Event(2, Level = EventLevel.Informational, Message = "Dedicated-Execute-Reader")]
        public void CreateDedicatedRequest(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(2, details, cacheId);
        }
    }
}
