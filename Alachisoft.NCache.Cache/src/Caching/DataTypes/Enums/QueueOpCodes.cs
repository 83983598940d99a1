namespace Alachisoft.NCache.Caching.DataTypes.Enums
{
    /// <summary>
    /// Queue operations; an enqueue or dequeue that was carried out is recorded under the same
    /// code the request was routed with.
    /// </summary>
    public enum QueueOpCodes : byte
    {
        EnqueueProcessed = 1,
        DequeueProcessed,
        Peek,
        Search,
        Enqueue = EnqueueProcessed,
        Dequeue = DequeueProcessed
    }
}
