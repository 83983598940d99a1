using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Events;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>
    /// The cache a client cache keeps copies from, as the client cache's synchronization reaches
    /// it: it tells a listener when an item of a key registered with it is updated or removed,
    /// and gives a full-data client cache the items of its reference data types and their changes.
    /// </summary>
    public interface ISyncCache : IDisposable
    {
        string CacheId { get; }

        void RegisterSyncKeyNotifications(string key, SyncEventListener listener);

        void UnRegisterSyncKeyNotifications(string key, SyncEventListener listener);

        /// <summary>Registers the client cache with the cache's pull notifications of its reference data types.</summary>
        void RegisterPollNotification(SyncEventListener listener);

        /// <summary>The keys the cache holds of each reference data type.</summary>
        IDictionary<string, IList<string>> GetDatasetsKeys(ILogger logger);

        /// <summary>The keys of the reference data types added, updated and removed since the client's last poll.</summary>
        PollingResult Poll(bool isNotifiedPoll, int pollId);

        /// <summary>The items of the keys, each as <see cref="DataAssignment"/> reads it.</summary>
        IDictionary GetBulk(string[] keys, BitSet flag, bool isInternal);

        /// <summary>The value of an item <see cref="GetBulk"/> returned, with its attributes in the ref arguments.</summary>
        object DataAssignment(object item, ref ulong version, ref BitSet flag, ref DateTime absoluteExpiration, ref TimeSpan slidingExpiration, ref long size,
            ref string group, ref string subGroup, ref Hashtable queryInfo, ref Runtime.Dependencies.CacheDependency cacheDependency, ref ResyncOptions resyncOptions,
            ref Runtime.CacheItemPriority priority, ref string typeName);

        /// <summary>The value of the key's item, with its attributes in the ref arguments; null when there is none.</summary>
        object Get(string key, ref ulong version, ref BitSet flag, ref DateTime absoluteExpiration, ref TimeSpan slidingExpiration, ref long size,
            ref string group, ref string subGroup, ref Hashtable queryInfo, ref Runtime.Dependencies.CacheDependency cacheDependency, ref ResyncOptions resyncOptions,
            ref Runtime.CacheItemPriority priority, ref string typeName);

        /// <summary>The reference data types of the cache's client cache, as its settings give them.</summary>
        RefDatasets GetClientRefDatasets();

        Common.Util.TypeInfoMap GetTypeInfoMap();

        /// <summary>Renews the sliding expirations of the keys' items.</summary>
        void PerformTouch(List<string> keys);
    }
}
