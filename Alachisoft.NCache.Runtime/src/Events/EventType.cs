using System;

namespace Alachisoft.NCache.Runtime.Events
{
    /// <summary>The changes of an item a client can be notified of; the numbers are flags.</summary>
    [Flags]
    public enum EventType
    {
        ItemAdded = 1,
        ItemUpdated = 2,
        ItemRemoved = 4,
    }
}
