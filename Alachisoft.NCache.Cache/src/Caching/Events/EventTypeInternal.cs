using System;

namespace Alachisoft.NCache.Caching.Events
{
    /// <summary>
    /// What a notification to a client is about; a poll request tells the client there is
    /// something for it to fetch.
    /// </summary>
    [Flags]
    public enum EventTypeInternal : byte
    {
        None = 0,
        /// <summary>Changes to data sets the client watches are waiting.</summary>
        PollRequestEvent = 1,
        /// <summary>Messages of its subscriptions are waiting.</summary>
        NotificationChannel = 2,
        ItemAdded = 4,
        ItemUpdated = 8,
        ItemRemoved = 16
    }
}
