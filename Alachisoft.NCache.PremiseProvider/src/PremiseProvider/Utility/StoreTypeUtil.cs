/*
 * Maps a store attribute string to a StoreType and to a display name. Each Is... check and
 * GetStoreDisplayName go through GetStore, so they share its case-insensitive matching and its
 * fallback to Cluster.
 */
using System;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    /// <summary>
    /// Reads the store attribute of a cache configuration (distributed-cache,
    /// distributed-cache-persistence, pub/sub-messaging, distributed-lucene; any case).
    /// </summary>
    public static class StoreTypeUtil
    {
        public const string DistributedCache = "distributed-cache";
        public const string DistributedCacheWithPersistence = "distributed-cache-persistence";
        public const string PubSubMessaging = "pub/sub-messaging";
        public const string DistributedLucene = "distributed-lucene";

        /// <summary>A missing or unknown store is a plain cache.</summary>
        public static StoreType GetStore(this string store)
        {
            // Null stays null after ?. and, like "distributed-cache" or any unknown text, reaches
            // default. For example, "Distributed-Lucene" lowers to "distributed-lucene" and gives
            // Lucene.
            switch (store?.ToLowerInvariant())
            {
                case DistributedCacheWithPersistence: return StoreType.Persistence;
                case PubSubMessaging: return StoreType.PubSub;
                case DistributedLucene: return StoreType.Lucene;
                default: return StoreType.Cluster;
            }
        }

        public static bool IsDistributedCacheStore(this string store) => GetStore(store) == StoreType.Cluster;

        public static bool IsDistributedCacheWithPersistence(this string store) => GetStore(store) == StoreType.Persistence;

        public static bool IsDistributedLucene(this string store) => GetStore(store) == StoreType.Lucene;

        public static string GetStoreDisplayName(this string store, bool isLocal = false)
        {
            // isLocal changes only the plain and persistence names.
            // "DISTRIBUTED-CACHE-PERSISTENCE" with isLocal true gives "Local Cache with
            // Persistence", while the pub/sub and Lucene names ignore it.
            string kind = isLocal ? "Local Cache" : "Distributed Cache";
            switch (GetStore(store))
            {
                case StoreType.Persistence: return kind + " with Persistence";
                case StoreType.PubSub: return "Pub/Sub Messaging";
                case StoreType.Lucene: return "Distributed Lucene";
                default: return kind;
            }
        }
    }
}
