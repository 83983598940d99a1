namespace Alachisoft.NCache.Runtime.DataPersistence
{
    /// <summary>
    /// The kind of record a persistence store dataset or entry holds.
    /// </summary>
    public enum PersistedDataType
    {
        Unknown = 0,
        CacheData,
        CacheEntry,
        Data,
        DataStructureItem,
        Datastructures,
        Dictionary,
        ExtractedDSItem,
        Lock,
        MapItems,
        Meta,
        MetaInfo,
        MetaInformation,
        Metainfo
    }
}
