/*
 * Publishes the client cache's lifecycle, item and poll events through an EventSource, as numbered
 * events that each carry a subject and a message. The Is*Enabled properties let callers skip
 * building messages that no listener will receive. When a listener enables the source, subscribers
 * to EventSourceEanbleEvent are told, so they can write out their current state. Lifecycle events
 * are Critical, item and poll start/stop events are Verbose, and the log events span
 * Informational, Error and Verbose.
 */
using System;
using System.Diagnostics.Tracing;

namespace Alachisoft.NCache.Common.Tracing
{
    /// <summary>
    /// Events of the full-data client cache: its datasets, the client caches a server tracks, the
    /// items they are told of and their polls. Each event carries a subject (a type, client, cache
    /// id, key or module) and a message.
    /// </summary>
    [EventSource(Name = "Alachisoft.NCache.Cache/ClientCache")]
    public class ClientCacheEventSource : EventSourceBase
    {
        /// <summary>Raised when a listener enables this source, so callers can log their current state.</summary>
        public event Action EventSourceEanbleEvent;

        /// <summary>
        /// Critical is the least detailed level, so this is true whenever any listener has enabled
        /// the source, whatever level it asked for.
        /// </summary>
        public bool IsCriticalEnabled { get { return IsEnabled(EventLevel.Critical, EventKeywords.All); } }

        public bool IsErrorEnabled { get { return IsEnabled(EventLevel.Error, EventKeywords.All); } }

        public bool IsInfoEnabled { get { return IsEnabled(EventLevel.Informational, EventKeywords.All); } }

        /// <summary>
        /// Verbose is the most detailed level, so only listeners that asked for everything receive
        /// the item and debug events this guards.
        /// </summary>
        public bool IsDebugEnabled { get { return IsEnabled(EventLevel.Verbose, EventKeywords.All); } }

        protected override void OnEventCommand(EventCommandEventArgs command)
        {
            // Only an Enable command raises the event, and Disable or Update commands are ignored.
            // The ?. skips the call when nothing has subscribed.
            if (command.Command == EventCommand.Enable)
                EventSourceEanbleEvent?.Invoke();
        }

        /// <summary>
        /// The id given to WriteEvent must equal the id in the Event attribute, or EventSource
        /// rejects the event. Events 1 to 9 are Critical, so every enabled listener receives them.
        /// </summary>
        [Event(1, Level = EventLevel.Critical, Message = "Registered-dataset")]
        public void RegisteredDataset(string subject, string message)
        {
            WriteEvent(1, subject, message);
        }

        [Event(2, Level = EventLevel.Critical, Message = "Dataset-registered")]
        public void DatasetRegistered(string subject, string message)
        {
            WriteEvent(2, subject, message);
        }

        [Event(3, Level = EventLevel.Critical, Message = "Dataset-unregistered")]
        public void DatasetUnregistered(string subject, string message)
        {
            WriteEvent(3, subject, message);
        }

        [Event(4, Level = EventLevel.Critical, Message = "Registered-client-cache")]
        public void RegisteredClientCache(string subject, string message)
        {
            WriteEvent(4, subject, message);
        }

        [Event(5, Level = EventLevel.Critical, Message = "Client-cache-connected")]
        public void ClientCacheConnected(string subject, string message)
        {
            WriteEvent(5, subject, message);
        }

        [Event(6, Level = EventLevel.Critical, Message = "Client-cache-disconnected")]
        public void ClientCacheDisconnected(string subject, string message)
        {
            WriteEvent(6, subject, message);
        }

        [Event(7, Level = EventLevel.Critical, Message = "Cache-sync-started")]
        public void CacheSyncStarted(string subject, string message)
        {
            WriteEvent(7, subject, message);
        }

        [Event(8, Level = EventLevel.Critical, Message = "Cache-sync-stopped")]
        public void CacheSyncStopped(string subject, string message)
        {
            WriteEvent(8, subject, message);
        }

        [Event(9, Level = EventLevel.Critical, Message = "Cache-restart")]
        public void CacheRestartEvent(string subject, string message)
        {
            WriteEvent(9, subject, message);
        }

        /// <summary>
        /// Per-item events are Verbose, so they reach only listeners set to the most detailed
        /// level.
        /// </summary>
        [Event(10, Level = EventLevel.Verbose, Message = "Item-added")]
        public void ItemAdded(string subject, string message)
        {
            WriteEvent(10, subject, message);
        }

        [Event(11, Level = EventLevel.Verbose, Message = "Item-updated")]
        public void ItemUpdated(string subject, string message)
        {
            WriteEvent(11, subject, message);
        }

        [Event(12, Level = EventLevel.Verbose, Message = "Item-removed")]
        public void ItemRemoved(string subject, string message)
        {
            WriteEvent(12, subject, message);
        }

        [Event(13, Level = EventLevel.Verbose, Message = "Poll-start")]
        public void PollStart(string subject, string message)
        {
            WriteEvent(13, subject, message);
        }

        [Event(14, Level = EventLevel.Verbose, Message = "Poll-stop")]
        public void PollStop(string subject, string message)
        {
            WriteEvent(14, subject, message);
        }

        /// <summary>
        /// Poll is Informational, one level less detailed than the Verbose poll start and stop
        /// events, so an Informational listener sees that polls happen but not their boundaries.
        /// </summary>
        [Event(15, Level = EventLevel.Informational, Message = "Poll")]
        public void Poll(string subject, string message)
        {
            WriteEvent(15, subject, message);
        }

        [Event(16, Level = EventLevel.Informational, Message = "Log-Info")]
        public void InfoLog(string subject, string message)
        {
            WriteEvent(16, subject, message);
        }

        /// <summary>
        /// At Error level, this reaches listeners set to Error or more detailed levels, but not
        /// Critical-only listeners.
        /// </summary>
        [Event(17, Level = EventLevel.Error, Message = "Log-Error")]
        public void ErrorLog(string subject, string message)
        {
            WriteEvent(17, subject, message);
        }

        [Event(18, Level = EventLevel.Verbose, Message = "Log-Debug")]
        public void DebugLog(string subject, string message)
        {
            WriteEvent(18, subject, message);
        }

        /// <summary>An informational line whose message is given in two parts.</summary>
        [NonEvent]
        public void InfoLog(string subject, string message, string detail)
        {
            // NonEvent keeps this overload out of the event manifest. The parts are joined with no
            // separator, so ("client1", "Polled ", "3 items") writes event 16 with the message
            // "Polled 3 items".
            InfoLog(subject, message + detail);
        }
    }
}
