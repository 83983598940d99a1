namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{
    /// <summary>
    /// Kind of a set request. The HashSet-prefixed names are the same values under the names the
    /// bridge uses.
    /// </summary>
    public enum HashSetOperationType : byte
    {
        Add = 1,
        Remove,
        Contains,
        GetRandom,
        RemoveRandom,
        HashSetAdd = Add,
        HashSetRemove = Remove,
    }
}
