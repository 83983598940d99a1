namespace Alachisoft.NCache.Caching.DataTypes.Enums
{
    /// <summary>
    /// Which data type a replayable operation belongs to.
    /// </summary>
    public enum IdempotentOpType : byte
    {
        CollectionOp = 1,
        CounterOp,
        DictionaryOp,
        HashSetOp,
        ListOp,
        QueueOp
    }
}
