namespace Alachisoft.NCache.Common.Collections.Operations.QueueOperations
{
    /// <summary>
    /// Kind of a queue request.
    /// </summary>
    public enum QueueOperationType : byte
    {
        Enqueue = 1,
        Dequeue,
        Peek,
        Search,
    }
}
