namespace Alachisoft.NCache.PremiseProvider.Utility
{
    /// <summary>
    /// What a cache configuration's store attribute makes the cache; the callers' other names for
    /// the same store share its value.
    /// </summary>
    public enum StoreType
    {
        Cluster,
        Persistence,
        PubSub,
        Lucene,
        Cache = Cluster,
        PersistentCache = Persistence,
        DB = Persistence,
        SqlServer = Persistence,
        WithDataLoaderWithPersistence = Persistence,
        LuceneIndex = Lucene,
        WithDataLoader = Lucene,
        MODULAR = Lucene
    }
}
