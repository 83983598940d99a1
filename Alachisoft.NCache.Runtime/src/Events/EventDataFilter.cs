namespace Alachisoft.NCache.Runtime.Events
{
    /// <summary>How much of an item an event carries to the client that registered for it.</summary>
    public enum EventDataFilter
    {
        None = 0
    }
}
