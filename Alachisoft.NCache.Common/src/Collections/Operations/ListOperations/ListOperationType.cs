namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    /// <summary>
    /// Kind of a list request. The List-prefixed names are the same values under the names the
    /// bridge uses.
    /// </summary>
    public enum ListOperationType : byte
    {
        AddWithoutIndex = 1,
        AddWithPivot,
        InsertWithIndex,
        RemoveWithoutIndex,
        RemoveWithIndex,
        BulkIndexRemove,
        Get,
        GetRange,
        Search,
        ListAdd = AddWithoutIndex,
        ListAddAt = AddWithPivot,
        ListInsertAt = InsertWithIndex,
        ListRemove = RemoveWithoutIndex,
        ListRemoveAt = RemoveWithIndex,
    }
}
