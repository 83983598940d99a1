/*
 * Tests a client-cache topology whose read-through and write-through providers are both
 * CacheBehind. CacheBehind holds items in a static dictionary shared by every instance. Start
 * builds the cache from the local fixture's config with a read-through section. It then adds a
 * write-through provider of the same class to the parsed configuration before starting the cache.
 * Reads load through CacheBehind with a sync dependency whose listener it keeps per key.
 * ChangedByAnotherClient changes the dictionary and fires that listener, which drops the local
 * copy. Writes go through WriteToDataSource, which refuses "refused" keys and gives every accepted
 * write a new version.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common.DataSource;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Exceptions;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.ClientCache
{
    /// <summary>
    /// The cache a client cache stands in front of, as the client cache's read-through and
    /// write-through providers reach it: items by key, each write giving the item a new version,
    /// and a change made by another client told to the listeners of the key. Keys starting
    /// "refused" are refused.
    /// </summary>
    public class CacheBehind : IReadThruProvider, IWriteThruProvider, IClientCacheReadThru, ISyncCache
    {
        /// <summary>
        /// Static so that the provider instances the cache creates and the test all share one
        /// store.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> Items = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// One listener per key. A later registration for the same key replaces the earlier one,
        /// and unregistering removes the key whatever listener is passed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SyncEventListener> s_listeners = new ConcurrentDictionary<string, SyncEventListener>();
        /// <summary>
        /// Counts accepted writes. Each new value becomes the version of the written item.
        /// </summary>
        private static long s_version;

        /// <summary>
        /// Interlocked.Read gives a whole 64-bit read even on 32-bit platforms.
        /// </summary>
        public static long Writes { get { return System.Threading.Interlocked.Read(ref s_version); } }

        public void Init(IDictionary parameters, string cacheId) { }

        public ProviderCacheItem LoadFromSource(string key)
        {
            string value;
            if (!Items.TryGetValue(key, out value))
                return null;
            // The dependency names this instance and CacheId "behind", the same id
            // ChangedByAnotherClient reports, so a fired event matches it.
            return new InternalProviderCacheItem(value) { SyncDependency = CacheSyncDependency.Create(null, CacheId, key, this, null, null) };
        }

        /// <summary>Another client changes the item (null: removes it); the listener of the key hears of it.</summary>
        public static void ChangedByAnotherClient(string key, string value)
        {
            // The store changes before the listener fires, so a read caused by the event loads the
            // new value or, after a removal, misses.
            if (value == null)
                Items.TryRemove(key, out _);
            else
                Items[key] = value;
            SyncEventListener listener;
            // A key with no listener just changes in the store.
            if (s_listeners.TryGetValue(key, out listener))
                listener.OnSyncEventFired(key, "behind", DependencyStatus.Changed);
        }

        public string CacheId { get { return "behind"; } }

        public void RegisterSyncKeyNotifications(string key, SyncEventListener listener) { s_listeners[key] = listener; }

        public void UnRegisterSyncKeyNotifications(string key, SyncEventListener listener) { s_listeners.TryRemove(key, out _); }

        // A key-level client cache stands in front of this cache: it keeps no reference data types.
        public void RegisterPollNotification(SyncEventListener listener) { throw new NotSupportedException(); }

        public IDictionary<string, IList<string>> GetDatasetsKeys(Alachisoft.NCache.Common.Logger.ILogger logger) { throw new NotSupportedException(); }

        public Alachisoft.NCache.Common.Events.PollingResult Poll(bool isNotifiedPoll, int pollId) { throw new NotSupportedException(); }

        public IDictionary GetBulk(string[] keys, Alachisoft.NCache.Common.BitSet flag, bool isInternal) { throw new NotSupportedException(); }

        public object DataAssignment(object item, ref ulong version, ref Alachisoft.NCache.Common.BitSet flag, ref DateTime absoluteExpiration, ref TimeSpan slidingExpiration, ref long size,
            ref string group, ref string subGroup, ref Hashtable queryInfo, ref Alachisoft.NCache.Runtime.Dependencies.CacheDependency cacheDependency, ref ResyncOptions resyncOptions,
            ref Alachisoft.NCache.Runtime.CacheItemPriority priority, ref string typeName) { throw new NotSupportedException(); }

        public object Get(string key, ref ulong version, ref Alachisoft.NCache.Common.BitSet flag, ref DateTime absoluteExpiration, ref TimeSpan slidingExpiration, ref long size,
            ref string group, ref string subGroup, ref Hashtable queryInfo, ref Alachisoft.NCache.Runtime.Dependencies.CacheDependency cacheDependency, ref ResyncOptions resyncOptions,
            ref Alachisoft.NCache.Runtime.CacheItemPriority priority, ref string typeName) { throw new NotSupportedException(); }

        public RefDatasets GetClientRefDatasets() { throw new NotSupportedException(); }

        public Alachisoft.NCache.Common.Util.TypeInfoMap GetTypeInfoMap() { throw new NotSupportedException(); }

        public void PerformTouch(List<string> keys) { throw new NotSupportedException(); }

        public IDictionary<string, ProviderCacheItem> LoadFromSource(ICollection<string> keys) { return null; }

        public ProviderDataTypeItem<IEnumerable> LoadDataTypeFromSource(string key, DistributedDataType dataType) { return null; }

        public OperationResult WriteToDataSource(WriteOperation operation)
        {
            // Checked first, so a refused key changes neither the store nor the version counter.
            // The failure result carries an OperationFailedException, which the test sees thrown
            // from Set.
            if (operation.Key.StartsWith("refused"))
                return new InternalOperationResult(operation, OperationResult.Status.Failure, new OperationFailedException("refused by the cache behind"));
            if (operation.OperationType == WriteOperationType.Delete)
                Items.TryRemove(operation.Key, out _);
            else
                Items[operation.Key] = Encoding.UTF8.GetString((byte[])operation.ProviderItem.GetValue<object>());
            ((InternalWriteOperation)operation).L2CacheItemVersion = (ulong)System.Threading.Interlocked.Increment(ref s_version);
            return new InternalOperationResult(operation, OperationResult.Status.Success);
        }

        public ICollection<OperationResult> WriteToDataSource(ICollection<WriteOperation> operations) { return null; }

        public ICollection<OperationResult> WriteToDataSource(ICollection<DataTypeWriteOperation> dataTypeWriteOperations) { return null; }

        public bool Lock(object key, ref object lockId, ref DateTime lockDate, TimeSpan lockTimeout) { return false; }

        public bool IsLocked(object key, ref object lockId, ref DateTime lockDate) { return false; }

        public void Dispose() { }
    }

    /// <summary>
    /// Tests in the same xUnit collection run one at a time, so this class does not run in parallel
    /// with the "Persistence install" tests.
    /// </summary>
    [Collection("Persistence install")]
    public class ClientCacheTests
    {
        private static Caching.Cache Start(string name)
        {
            // Both providers name the CacheBehind class; only the provider name differs.
            string provider(string providerName) =>
                "<provider provider-name=\"" + providerName + "\" assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" + typeof(CacheBehind).FullName + "\" full-name=\"CacheBehind.dll\" default-provider=\"True\"/>";
            string backingSource = "<backing-source><read-thru enabled=\"True\">" + provider("ClientCacheReadThru") + "</read-thru></backing-source>";
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(Alachisoft.NCache.Tests.Cache.LocalCacheFixture.Config(name, topology: "client-cache").Replace("</cache-settings>", backingSource + "</cache-settings>"), name);
            Provider reader = cache.Configuration.BackingSource.Readthru.Providers[0];
            // The write-through provider copies the read-through provider's assembly and class,
            // and is added to the parsed configuration before Start.
            Provider writer = new Provider { ProviderName = "ClientCacheWriteThru", AssemblyName = reader.AssemblyName, ClassName = reader.ClassName, FullProviderName = reader.FullProviderName };
            cache.Configuration.BackingSource.Writethru = new Writethru { Enabled = true, Providers = new[] { writer } };
            cache.Start();
            return cache;
        }

        [Fact]
        public void LocalCopyServesReadsAndFollowsChangesMadeBehindByAnotherClient()
        {
            Caching.Cache cache = Start("clientCacheReads");
            try
            {
                CacheBehind.Items["cc-read"] = "from behind";
                // A read-through load makes no write, so the write counter is unchanged
                // afterwards.
                long writes = CacheBehind.Writes;
                Assert.Equal("from behind", Get(cache, "cc-read"));
                Assert.Equal(writes, CacheBehind.Writes);

                // Changing the store directly fires no listener, so the local copy keeps serving
                // the old value.
                CacheBehind.Items["cc-read"] = "changed unseen";
                Assert.Equal("from behind", Get(cache, "cc-read"));

                CacheBehind.ChangedByAnotherClient("cc-read", "updated by another client");
                // The fired listener dropped the only local item, so the count is 0 before the
                // next read reloads it.
                Assert.Equal(0, cache.Count);
                Assert.Equal("updated by another client", Get(cache, "cc-read"));

                CacheBehind.ChangedByAnotherClient("cc-read", null);
                // After the removal the read-through finds nothing, so Get returns null.
                Assert.Null(Get(cache, "cc-read"));
            }
            finally
            {
                cache.Dispose();
            }
        }

        [Fact]
        public void WritesGoThroughToTheCacheBehindAndARefusedOneKeepsNoCopy()
        {
            Caching.Cache cache = Start("clientCacheWrites");
            try
            {
                Set(cache, "cc-written", "from the client");
                Assert.Equal("from the client", CacheBehind.Items["cc-written"]);
                // A successful write-through also keeps the written item locally.
                Assert.Equal(1, cache.Count);

                // The remove goes through as a Delete write operation, which takes the key out of
                // the store.
                cache.Remove("cc-written", Flag(), null, null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, Context());
                Assert.False(CacheBehind.Items.ContainsKey("cc-written"));

                // The refused write throws, and the count of 0 afterwards shows that no local copy
                // was kept.
                Assert.Throws<OperationFailedException>(() => Set(cache, "refused-1", "x"));
                Assert.Equal(0, cache.Count);
            }
            finally
            {
                cache.Dispose();
            }
        }
    }
}
