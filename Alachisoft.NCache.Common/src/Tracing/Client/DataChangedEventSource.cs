/*
 * Traces client cache data-change notifications. It covers subscription creation and disposal,
 * event acknowledgements, polling start, stop, timing and per-subscription results, stored event
 * details, and errors. Each method writes its arguments in parameter order under the id in its
 * Event attribute, so the payload order a listener sees follows the method signature. Levels vary
 * from event to event, so the level a listener enables decides which of these it receives.
 */
using System.Diagnostics.Tracing;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Common.Tracing.Client
{
    [EventSource(Name = "Alachisoft.NCache.Client/CacheEvent")]
    public class DataChangedEventSource : EventSourceBase
    {
        [Event(1, Level = EventLevel.Critical, Message = "Create-event-subscription")]
        public void EventSubscriptionCreated(string subscription, string configuration, string cacheId)
        {
            WriteEvent(1, subscription, configuration, cacheId);
        }

        [Event(2, Level = EventLevel.Critical, Message = "Dispose-event-subscription")]
        public void EventSubscriptionDisposed(string subsription, string cacheId)
        {
            WriteEvent(2, subsription, cacheId);
        }
        /// <summary>
        /// This event is Verbose, so acknowledgements reach only listeners enabled at Verbose.
        /// </summary>
        [Event(3, Level = EventLevel.Verbose, Message = "Event-acknowledgement")]
        public void EventAcknowledgment(string client, string acknowledgement, string cacheId)
        {
            WriteEvent(3, client, acknowledgement, cacheId);
        }

        /// <summary>
        /// EventPoll is Critical, so any enabled listener receives it. The poll start, stop and
        /// timing events are Informational.
        /// </summary>
        [Event(4, Level = EventLevel.Critical, Message = "Event-poll")]
        public void EventPoll(string client, string details, string cacheId)
        {
            WriteEvent(4, client, details, cacheId);
        }

        [Event(5, Level = EventLevel.Informational, Message = "Event-poll-time")]
        public void EventPollTime(string client, string details, string cacheId)
        {
            WriteEvent(5, client, details, cacheId);
        }

        /// <summary>
        /// Takes a store id rather than a cache id and writes it unchanged. No fallback value is
        /// substituted when it is left out.
        /// </summary>
        [Event(6, Level = EventLevel.Verbose, Message = "Event-details")]
        public void EventTypeStoredAgainstKey(string details, string storeId = "")
        {
            WriteEvent(6, details, storeId);
        }
        [Event(7, Level = EventLevel.Informational, Message = "Event-poll-per-subscription")]
        public void EventPollPerTopicSubscription(string subscriber, string details, string cacheId)
        {
            WriteEvent(7, subscriber, details, cacheId);
        }

        /// <summary>
        /// Error-level; writes the module and error text in that order, then the cache id.
        /// </summary>
        [Event(8, Level = EventLevel.Error, Message = "Error")]
        public void Error(string module, string error, string cacheId)
        {
            WriteEvent(8, module, error, cacheId);
        }

        [Event(9, Level = EventLevel.Informational, Message = "Start-event-poll")]
        public void StartEventPoll(string client, string details, string cacheId)
        {
            WriteEvent(9, client, details, cacheId);
        }

        [Event(10, Level = EventLevel.Informational, Message = "Stop-event-poll")]
        public void StopEventPoll(string client, string details, string cacheId)
        {
            WriteEvent(10, client, details, cacheId);
        }
    }
}
