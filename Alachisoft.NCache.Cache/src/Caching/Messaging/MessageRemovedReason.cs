namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>Why messages leave a topic; the callers only pass it on.</summary>
    public enum MessageRemovedReason
    {
    }
}
