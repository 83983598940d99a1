namespace Alachisoft.NCache.Common.Caching
{
    /// <summary>
    /// Kind of an item the cache holds. The later names are the same kinds under the names other
    /// parts use for them.
    /// </summary>
    public enum EntryType : byte
    {
        CacheItem,
        List,
        Queue,
        Set,
        Dictionary,
        Counter,
        SortedSet,
        Stack,
        Application,
        PersistedCacheEntry,

        String = CacheItem,
        Normal = CacheItem,
        CacheData = CacheItem,
        ListValue = List,
        QueueValue = Queue,
        SetValue = Set,
        HashSet = Set,
        Array = Set,
        DictionaryValue = Dictionary,
        DistributedDictionaryEntry = Dictionary,
        Hash = Dictionary,
        CounterValue = Counter,
        CounterBigInt = Counter,
        DS_Counter = Counter,
        DS_Dictionary = Dictionary,
        DS_List = List,
        DS_HashSet = Set,
        DS_Queue = Queue,
        PersistentList = List,
        PersistentQueue = Queue,
        PersistentHashSet = Set,
        PersistentDictionary = Dictionary,
        PersistentCounter = Counter,
    }
}
