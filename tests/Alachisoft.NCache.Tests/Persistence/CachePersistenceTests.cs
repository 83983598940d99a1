/*
 * Runs a local cache's persistence path end to end against a LiteDB store in a per-test temp
 * folder. The constructor points NCACHE_INSTALL_DIR at a temp install folder whose lib entry links
 * to the test output directory, and Dispose restores the variable and deletes the folder. Each
 * test creates a store with CreateStore. WriteItems then fills the shared _cache dictionary,
 * persists it through an NCacheDataHandler that reads entries via CacheView, and removes one key.
 * A fresh handler then reads the store back, or the store is exported and imported through
 * migration jobs that WaitForJob polls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Cache.DataPersistence.Statistics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.PersistenceProvider;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Xunit;

namespace Alachisoft.NCache.Tests.Persistence
{
    /// <summary>The cache finds the providers under the install folder (NCACHE_INSTALL_DIR/lib), a process-wide setting.</summary>
    [CollectionDefinition("Persistence install", DisableParallelization = true)]
    public class PersistenceInstallCollection
    {
    }

    /// <summary>
    /// A local cache's items go to its LiteDB store the way the cache writes them (its data handler
    /// over the providers it loads from the install folder) and come back from it.
    /// </summary>
    [Collection("Persistence install")]
    public class CachePersistenceTests : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can put the process-wide variable back; if it was unset this is null,
        /// and setting null removes the variable again.
        /// </summary>
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder and store files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-cachestore-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the cache's contents: Put writes here and CacheView reads the same dictionary when
        /// entries are built for the store.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> _cache = new Dictionary<string, CacheEntry>();

        public CachePersistenceTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "install"));
            // lib resolves to the test output directory, so the provider assemblies are found
            // among the test's own build output without copying them.
            Directory.CreateSymbolicLink(Path.Combine(_root, "install", "lib"), AppContext.BaseDirectory);
            // Must be set before any handler starts, because the providers are located through
            // this folder.
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Path.Combine(_root, "install"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            // A recursive delete clears the stores, export folders and link under _root.
            Directory.Delete(_root, true);
        }

        /// <summary>The cache side the store reads entries from.</summary>
        private class CacheView : IDataPersistenceObserver
        {
            /// <summary>
            /// Shared with the test's _cache, so entries added by Put are visible without copying.
            /// </summary>
            public Dictionary<string, CacheEntry> Items;
            /// <summary>
            /// Returns null for an unknown key; the "gone" case in the restart test relies on this
            /// to reach EntryNotFoundException.
            /// </summary>
            public CacheEntry GetCacheEntry(string key) => Items.TryGetValue(key, out var e) ? e : null;
            public bool IsResponsibleForQueueSync => false;
            public void EnqueueSyncToken(Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync.AggregateSyncToken syncToken) { }
            /// <summary>
            /// A loaded entry is written back into Items, and an empty result is returned.
            /// </summary>
            public Alachisoft.NCache.Caching.Topologies.CacheInsResultWithEntry OnCacheEntryLoaded(int bucketId, string key, CacheEntry entry) { Items[key] = entry; return new Alachisoft.NCache.Caching.Topologies.CacheInsResultWithEntry(); }
            public bool IsBucketLoaded(int bucketId) => false;
            public void SetBucketLoadStatus(int bucketId, DataLoadState dataLoadState) { }
            public void OnBucketCompletelyLoaded(int bucketId) { }
            public void OnAllBucketsDataLoaded() { }
            /// <summary>
            /// Bucket 0 is the only functional bucket, matching the bucket id 0 passed to every
            /// handler call in these tests.
            /// </summary>
            public ArrayList GetFunctionalBuckets() => new ArrayList { 0 };
            public int MaxBuckets => 1;
            public bool IsCoordinator => true;
        }

        /// <summary>No counters are kept in these tests.</summary>
        public class NoCounters : DispatchProxy
        {
            /// <summary>
            /// Returns the default for value-type results (0 for an int, false for a bool) and null
            /// for void or reference types, so any counter member can be called.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }

        /// <summary>
        /// Creates the LiteDB store at _root for cache "storecache", then encrypts its connection
        /// string and Base64-encodes it, the form StartHandler puts in the configuration.
        /// </summary>
        private string CreateStore(string store) => Convert.ToBase64String(EncryptionUtil.Encrypt(
            PersistenceProvidersHandler.CreatePersistenceProvider(true, store, PersistenceProviderType.LiteDB,
                new Hashtable { ["Path"] = _root, ["CacheName"] = "storecache", ["CacheType"] = "local-cache" }).ConnectionString));

        // The cache's "data-persistence" settings, as its configuration hands them over.
        private static ICacheDataHandler StartHandler(string store, string connectionString)
        {
            // The cache name matches the one CreateStore registered the store under, and the store
            // name picks which store under _root is opened.
            var config = new PersistenceConfiguration("storecache", new Hashtable
            {
                ["data-persistence"] = new Hashtable
                {
                    ["store-name"] = store,
                    ["provider-settings"] = new Hashtable { ["provider-type"] = "LiteDB", ["connection-string"] = connectionString },
                },
            });
            ICacheDataHandler handler = new NCacheDataHandler();
            // Initialize needs a counter and a logger; the counter is a NoCounters proxy, so
            // statistics calls return defaults.
            handler.Initialize("storecache", config, DispatchProxy.Create<IPersistenceStatisticsCounter, NoCounters>(), new NCacheLogger());
            return handler;
        }

        /// <summary>
        /// The JSON text is stored as its UTF-8 bytes in a UserBinaryObject with an empty BitSet of
        /// flags, as a cache entry would carry its value.
        /// </summary>
        private void Put(string key, string json) =>
            _cache[key] = new CacheEntry { Value = UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(json)), Flag = new BitSet() };

        /// <summary>
        /// Loads key from bucket 0. A null string means the key is absent. Otherwise the stored
        /// text is deserialized to a PersistenceStoreCacheEntry and its value bytes are decoded
        /// from UTF-8, so "a" yields {"v":1}.
        /// </summary>
        private static string Read(ICacheDataHandler handler, string key)
        {
            string stored = handler.LoadCacheItem(0, key, PersistedDataType.Data).Value;
            if (stored == null) return null;
            var entry = PersistenceStoreSerializer.DeserializeData<PersistenceStoreCacheEntry>(stored).GetEntry();
            return Encoding.UTF8.GetString(((UserBinaryObject)entry.Value).GetFullObject());
        }

        /// <summary>
        /// Put must come before building the entries, since CreatePersistenceStoreCacheEntry reads
        /// them from the view.
        /// </summary>
        private void WriteItems(string connectionString)
        {
            var view = new CacheView { Items = _cache };
            Put("a", "{\"v\":1}");
            Put("b", "{\"v\":2}");
            var handler = StartHandler("store", connectionString);
            handler.StoreCacheItems(0, new Dictionary<string, StorageEntryInfo>
            {
                ["a"] = PersistenceStoreUtil.CreatePersistenceStoreCacheEntry("a", CacheItemOpType.InsertOrAdd, view),
                ["b"] = PersistenceStoreUtil.CreatePersistenceStoreCacheEntry("b", CacheItemOpType.InsertOrAdd, view),
            }, PersistedDataType.Data);
            // After this removal the store holds only "a", which both tests assert.
            handler.RemoveCacheItem(0, "b", PersistedDataType.Data);
            // Closes the bucket-0 data dataset, ending this handler's use of it before the test
            // starts another handler on the same store.
            handler.Dispose(0, PersistedDataType.Data);
        }

        [Fact]
        public void ItemsWrittenToTheStore_AreThereAfterRestart()
        {
            string connectionString = CreateStore("store");
            WriteItems(connectionString);

            // A new handler over the same connection string stands for the cache restarting.
            var restarted = StartHandler("store", connectionString);
            Assert.Equal("{\"v\":1}", Read(restarted, "a"));
            Assert.Null(Read(restarted, "b"));
            // A key missing from the cache view cannot be turned into a store entry.
            Assert.Throws<Alachisoft.NCache.Common.Exceptions.EntryNotFoundException>(() =>
                PersistenceStoreUtil.CreatePersistenceStoreCacheEntry("gone", CacheItemOpType.InsertOrAdd, new CacheView { Items = _cache }));
        }

        [Fact]
        public void ExportThenImport_ReproducesTheCacheData()
        {
            string connectionString = CreateStore("store");
            WriteItems(connectionString);

            string exportRoot = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
            // Runs as a job whose progress is tracked under "storecache-ExportPersistenceData",
            // the key polled next.
            PersistenceProvidersHandler.ExportPersistenceData(null, null, "storecache", PersistenceProviderType.LiteDB, "store", connectionString, exportRoot, null, false, true);
            WaitForJob("storecache-ExportPersistenceData");
            // Single throws unless the export created exactly one folder under exportRoot.
            string exported = Directory.GetDirectories(exportRoot).Single();
            // Progress can reach 100 before MetaInfo.json is written. SpinUntil returns false
            // after 30 s without throwing, so a timeout surfaces in the reads below.
            SpinWait.SpinUntil(() => File.Exists(Path.Combine(exported, "MetaInfo.json")), TimeSpan.FromSeconds(30));

            string[] itemFiles = Directory.GetFiles(exported).Where(f => Path.GetFileName(f) != "MetaInfo.json").ToArray();
            Assert.NotEmpty(itemFiles);
            // Each item file is a JSON array of objects with a "Key"; flattening them gives only
            // "a", since "b" was removed before export.
            var keys = itemFiles.SelectMany(f => Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(f))).Select(item => (string)item["Key"]).ToList();
            Assert.Equal(new[] { "a" }, keys);

            // The import goes into a separate store, so reading "a" back proves the data crossed
            // over.
            string target = CreateStore("target");
            PersistenceProvidersHandler.ImportPersistenceData(null, null, null, "storecache", PersistenceProviderType.LiteDB, "target", target, exported, EXIMFormat.JSON, null);
            // The import job is tracked under the bare cache name.
            WaitForJob("storecache");

            var imported = StartHandler("target", target);
            Assert.Equal("{\"v\":1}", Read(imported, "a"));
            Assert.Null(Read(imported, "b"));
        }

        /// <summary>
        /// Polls every 50 ms until the job reports 100 percent and fails the test if 60 s pass
        /// first; the limit is checked only while the job is still below 100.
        /// </summary>
        private static void WaitForJob(string jobKey)
        {
            var clock = Stopwatch.StartNew();
            while (PersistenceProvidersHandler.GetMigrationJobPercentage(jobKey).Percentage < 100)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), jobKey + " did not finish");
                Thread.Sleep(50);
            }
        }
    }
}
