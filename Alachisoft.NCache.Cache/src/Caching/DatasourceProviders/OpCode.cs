namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>The change a write to the data source carries.</summary>
    public enum OpCode : byte
    {
        CollectionAdd = 1,
        CollectionRemove,
        CollectionInsert,
        Add,
        Insert,
        Remove,
        RemoveRange
    }
}
