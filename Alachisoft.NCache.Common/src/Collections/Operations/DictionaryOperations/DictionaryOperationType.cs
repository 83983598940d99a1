namespace Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations
{
    /// <summary>
    /// Kind of a dictionary request. The Dictionary-prefixed names are the same values under the
    /// names the bridge uses.
    /// </summary>
    public enum DictionaryOperationType : byte
    {
        Add = 1,
        Remove,
        Get,
        Contains,
        DictionaryAdd = Add,
        DictionaryRemove = Remove,
    }
}
