using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Caching.Events
{
    /// <summary>Conversions between the event types of the client API and the cache's own.</summary>
    public static class EventsUtil
    {
        public static EventTypeInternal GetEventTypeInternal(EventType eventType)
        {
            EventTypeInternal result = EventTypeInternal.None;
            if ((eventType & EventType.ItemAdded) != 0) result |= EventTypeInternal.ItemAdded;
            if ((eventType & EventType.ItemUpdated) != 0) result |= EventTypeInternal.ItemUpdated;
            if ((eventType & EventType.ItemRemoved) != 0) result |= EventTypeInternal.ItemRemoved;
            return result;
        }
    }
}
