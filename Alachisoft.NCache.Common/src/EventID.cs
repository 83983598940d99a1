namespace Alachisoft.NCache.Common
{
    /// <summary>Event numbers written with an event-log entry.</summary>
    public enum EventID
    {
        NCacheGeneral = 1000,
        NCacheStart = 1001
    }
}
