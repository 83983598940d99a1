namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// The kind of store a cache persists to. FileSystem is the older name of the LiteDB store, the
    /// one whose connection string is a path.
    /// </summary>
    public enum PersistenceProviderType
    {
        LiteDB,
        FileSystem = LiteDB,
        DBProvider
    }
}
