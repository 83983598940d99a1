namespace Alachisoft.NCache.Runtime.DataPersistence
{
    /// <summary>
    /// The kind of record a persistence store dataset or entry holds.
    /// </summary>
    public enum PersistedDataType
    {
        Unknown = 0,
        CacheEntry,
        DataStructureItem,
        Dictionary,
        ExtractedDSItem,
        Lock,
        MapItems,
        MetaInfo,
        MetaInformation,

        // The cache engine's names for the same datasets: one name, one dataset.
        CacheData = CacheEntry,
        Data = CacheEntry,
        Datastructures = DataStructureItem,
        Metainfo = MetaInfo,
        Meta = MetaInfo
    }
}
