/*
 * Traces client messaging subscriptions: creation, disposal, message polls for each subscription,
 * and errors. Each method writes its strings in parameter order under the id in its attribute,
 * with the cache id last.
 */
using System.Diagnostics.Tracing;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Common.Tracing.Client
{
    [EventSource(Name = "Alachisoft.NCache.Client/Messaging")]
    public class ClientMessagingEventSource : EventSourceBase
    {
        #region Lifecycle
        [Event(1, Level = EventLevel.Informational, Message = "Create-subscription")]
        public void SubscriptionCreated(string details, string cacheId)
        {
            WriteEvent(1, details, cacheId);
        }

        [Event(2, Level = EventLevel.Informational, Message = "Dispose-subscription")]
        public void SubscriptionDisposed(string details,string cacheId)
        {
            WriteEvent(2, details, cacheId);
        }
        #endregion

        #region MessagePoll
        /// <summary>
        /// The ids jump from 2 to 6, and the WriteEvent call must repeat 6 so it matches the
        /// attribute.
        /// </summary>
        [Event(6, Level = EventLevel.Informational, Message = "Message-poll-per-subscription")]
        public void MessagePoll( string details, string cacheId)
        {
            WriteEvent(6, details,cacheId);
        }
        #endregion
        #region Errors
        /// <summary>
        /// This is the only Error-level event here. A listener enabled at Error receives it but not
        /// the Informational events above.
        /// </summary>
        [Event(7, Level = EventLevel.Error, Message = "Error")]

        public void Error(string module, string error, string cacheId)
        {
            WriteEvent(7, module, error, cacheId);
        }
        #endregion
    }
}
