/*
 * Tests a local cache whose config names a LiteDB persistence store; its write, stop and restart
 * cycle is the one the cluster and RESP parts of this class share. Each test instance gets its own
 * temp root with an install directory whose lib links to the test binaries, and NCACHE_INSTALL_DIR
 * points there until Dispose restores it and deletes the root. CreateStore makes a store owned by
 * a cache name and returns its encrypted, Base64 connection string; Start embeds it in a
 * LocalCacheFixture config with an interval of 100 and starts the cache. Each test writes, sleeps
 * past the interval, disposes the cache, restarts it on the same connection string and checks what
 * it loaded. The shared xUnit collection runs these tests one after another, since the environment
 * variable is process-wide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Collections;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Counter;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.DataPersistence.PersistenceProvider;
using Alachisoft.NCache.Tests.Cache;
using Xunit;

namespace Alachisoft.NCache.Tests.Persistence
{
    /// <summary>
    /// A local cache whose config.ncconf names a LiteDB persistence store, started and stopped the
    /// way the service does it.
    /// </summary>
    [Collection("Persistence install")]
    public partial class PersistentCacheTests : IDisposable
    {
        /// <summary>
        /// The earlier value, possibly null, is kept so that Dispose can put it back.
        /// </summary>
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets a fresh, unique root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-pcache-" + Guid.NewGuid().ToString("N"));

        public PersistentCacheTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "install"));
            // The install's lib directory is a symbolic link to the test output directory.
            Directory.CreateSymbolicLink(Path.Combine(_root, "install", "lib"), AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Path.Combine(_root, "install"));
        }

        public void Dispose()
        {
            // The variable is restored before the root is deleted.
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            Directory.Delete(_root, true);
        }

        // The store made for a cache as the management side makes it, and its connection string as the config holds it.
        private string CreateStore(string owner, string store = "store") => Convert.ToBase64String(EncryptionUtil.Encrypt(
            PersistenceProvidersHandler.CreatePersistenceProvider(true, store, PersistenceProviderType.LiteDB,
                new Hashtable { ["Path"] = _root, ["CacheName"] = owner, ["CacheType"] = "local-cache" }).ConnectionString));

        /// <summary>
        /// store becomes the store-name attribute; callers pass the same name the connection string
        /// was created under, as the export test does with "source" and "target".
        /// </summary>
        private static Caching.Cache Start(string name, string connectionString, string store = "store")
        {
            string persistence =
                "<data-persistence store-name=\"" + store + "\">" +
                "<provider-settings provider-type=\"LiteDB\" connection-string=\"" + connectionString + "\"/>" +
                "<operation-setting persistence-interval=\"100\"/>" +
                "</data-persistence>";
            string config = LocalCacheFixture.Config(name).Replace("</cache-settings>", persistence + "</cache-settings>");
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(config, name);
            // The cache is returned started; the tests dispose it through using blocks.
            cache.Start();
            return cache;
        }

        [Fact]
        public void ItemsOfAPersistentCache_AreThereAfterItRestarts()
        {
            string connectionString = CreateStore("pcache");
            using (Caching.Cache cache = Start("pcache", connectionString))
            {
                LocalCacheFixture.Set(cache, "a", "1");
                LocalCacheFixture.Set(cache, "b", "2");
                LocalCacheFixture.Set(cache, "c", "3");
                // a is overwritten with "4" and c removed, so after a restart a is "4", b is "2",
                // c is gone and the count is 2.
                LocalCacheFixture.Set(cache, "a", "4");
                cache.Remove("c", LocalCacheFixture.Context());
                // The sleep exceeds the interval of 100, so the queued changes are written before
                // the cache is disposed.
                Thread.Sleep(1500);
            }

            using (Caching.Cache restarted = Start("pcache", connectionString))
            {
                Assert.Equal("4", LocalCacheFixture.Get(restarted, "a"));
                Assert.Equal("2", LocalCacheFixture.Get(restarted, "b"));
                Assert.Null(LocalCacheFixture.Get(restarted, "c"));
                // The count is polled for up to 30 s because loading can continue after Start
                // returns; the counter test shows bucket 0 unloaded right after Start.
                Assert.True(SpinWait.SpinUntil(() => restarted.Count == 2, TimeSpan.FromSeconds(30)));
            }
        }

        /// <summary>
        /// V wraps a string's UTF-8 bytes as a binary JSON value; List decodes them back.
        /// </summary>
        private static ExtendedJsonValueBase V(string text) => new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(text), null));

        /// <summary>
        /// Count sends a GetCount collection operation and returns the size of the hash, list or
        /// set under key.
        /// </summary>
        private static int Count(Caching.Cache cache, string key, DistributedDataType type) =>
            cache.GetCollectionCount(new CollectionOperation(key, type, null, TimeSpan.Zero) { OperationType = CollectionOperation.OpType.GetCount }, LocalCacheFixture.Context());

        /// <summary>A hash, a list and a set written as the RESP data type gateway writes them (HSET, RPUSH, SADD).</summary>
        [Fact]
        public void DataTypesOfAPersistentCache_AreWholeAfterItRestarts()
        {
            string connectionString = CreateStore("pdtcache");
            using (Caching.Cache cache = Start("pdtcache", connectionString))
            {
                // The hash ph gets fields f and g, the list pl gets a and b, and the set ps gets
                // x, y and z.
                cache.CreateDataType(new DistributedDictionaryEntry(null, null), new CreateOrGetOperation("ph", DistributedDataType.Dictionary), LocalCacheFixture.Context());
                cache.DictionaryAdd(new DictionaryAddOperation("ph", null, TimeSpan.Zero)
                    { OperationType = DictionaryAddOperation.OpType.Update, Collection = new HashVector<string, ExtendedJsonValueBase> { { "f", V("v") }, { "g", V("w") } } }, LocalCacheFixture.Context());
                cache.CreateDataType(new ListEntry(null, null), new CreateOrGetOperation("pl", DistributedDataType.List), LocalCacheFixture.Context());
                cache.ListAddWithoutIndex(new ListAddWithoutIndexOperation("pl", null, TimeSpan.Zero)
                    { Collection = new ClusteredList<ExtendedJsonValueBase> { V("a"), V("b") }, OperationType = ListAddWithoutIndexOperation.OpType.AddRange }, LocalCacheFixture.Context());
                cache.CreateDataType(new HashSetEntry(null, null), new CreateOrGetOperation("ps", DistributedDataType.Set), LocalCacheFixture.Context());
                cache.HashSetAdd(new HashSetAddOperation("ps", null, TimeSpan.Zero) { Collection = new ClusteredHashSet<ExtendedJsonValueBase> { V("x"), V("y"), V("z") } }, LocalCacheFixture.Context());
                // The 500 ms pause lets these writes reach the store, so the list changes below
                // land in a later write.
                Thread.Sleep(500);
                // LPUSH onto the stored list, in a later write to the store.
                cache.ListAddWithoutIndex(new ListAddWithoutIndexOperation("pl", null, TimeSpan.Zero)
                    { Collection = new ClusteredList<ExtendedJsonValueBase> { V("z") }, OperationType = ListAddWithoutIndexOperation.OpType.InsertAtHead }, LocalCacheFixture.Context());
                // LINSERT pl BEFORE b m: the store links m after the item before it.
                cache.ListAddWithPivot(new ListAddWithPivotOperation("pl", null, TimeSpan.Zero)
                    { Pivot = V("b"), Value = V("m"), OperationType = ListAddWithPivotOperation.OpType.InsertBefore }, LocalCacheFixture.Context());
                // At this point the list is z, a, m, b: z is inserted at the head of a, b, and m
                // before b.
                Thread.Sleep(1500);
            }

            using (Caching.Cache restarted = Start("pdtcache", connectionString))
            {
                // The restarted cache must hold three keys: the hash, the list and the set.
                Assert.True(SpinWait.SpinUntil(() => restarted.Count == 3, TimeSpan.FromSeconds(30)));
                Assert.Equal(2, Count(restarted, "ph", DistributedDataType.Dictionary));
                Assert.Equal(new[] { "z", "a", "m", "b" }, List(restarted));
                Assert.Equal(3, Count(restarted, "ps", DistributedDataType.Set));
                // LPOP and RPUSH on the loaded list (the hash's f is written again as it was): the store keys the items by the ids they were stored under.
                restarted.ListRemoveWithIndex(new ListRemoveWithIndexOperation("pl", null, TimeSpan.Zero)
                    { Arg1 = 0, OperationType = ListRemoveWithIndexOperation.OpType.RemoveSingle }, LocalCacheFixture.Context());
                // Removing index 0 leaves a, m, b; appending c gives a, m, b, c.
                AddToHashAndList(restarted, "f", "v", "c");
                // LINSERT pl BEFORE a h, at the head: stored as a head insertion.
                restarted.ListAddWithPivot(new ListAddWithPivotOperation("pl", null, TimeSpan.Zero)
                    { Pivot = V("a"), Value = V("h"), OperationType = ListAddWithPivotOperation.OpType.InsertBefore }, LocalCacheFixture.Context());
                // Inserting h before a gives h, a, m, b, c, which the third start must load.
                Thread.Sleep(1500);
            }

            using (Caching.Cache again = Start("pdtcache", connectionString))
            {
                Assert.True(SpinWait.SpinUntil(() => again.Count == 3, TimeSpan.FromSeconds(30)));
                Assert.Equal(new[] { "h", "a", "m", "b", "c" }, List(again));
            }
        }

        /// <summary>
        /// An add of 0 reads the counter; any other value adds to it and returns the result, so
        /// this helper cannot add zero.
        /// </summary>
        private static long Counter(Caching.Cache cache, long add) => add == 0
            ? cache.CounterGetOperation(new CounterGetOperation("pc", null, TimeSpan.Zero), LocalCacheFixture.Context())
            : cache.CounterOperations(new CounterOperation("pc", null, TimeSpan.Zero) { Value = add, OperationType = CounterOperation.OpType.Add }, LocalCacheFixture.Context());

        /// <summary>
        /// The field is set in the hash ph and the items are appended to the list pl in one call.
        /// </summary>
        private static void AddToHashAndList(Caching.Cache cache, string field, string value, params string[] items)
        {
            cache.DictionaryAdd(new DictionaryAddOperation("ph", null, TimeSpan.Zero)
                { OperationType = DictionaryAddOperation.OpType.Update, Collection = new HashVector<string, ExtendedJsonValueBase> { { field, V(value) } } }, LocalCacheFixture.Context());
            cache.ListAddWithoutIndex(new ListAddWithoutIndexOperation("pl", null, TimeSpan.Zero)
                { Collection = new ClusteredList<ExtendedJsonValueBase>(items.Select(V)), OperationType = ListAddWithoutIndexOperation.OpType.AddRange }, LocalCacheFixture.Context());
        }

        /// <summary>
        /// List reads pl from index 0 with a count of int.MaxValue, so the whole list comes back,
        /// each item decoded from UTF-8.
        /// </summary>
        private static IEnumerable<string> List(Caching.Cache cache) => cache.ListGetBulk(new ListGetBulkOperation("pl", null, TimeSpan.Zero) { Index = 0, Count = int.MaxValue }, LocalCacheFixture.Context())
            .Select(value => Encoding.UTF8.GetString(value.ToUserBinaryObject().GetFullObject()));

        /// <summary>A counter read as RESP's GET reads it while the stored data still loads: it is the stored counter, and it counts on from it.</summary>
        [Fact]
        public void ACounterReadWhileTheStoreLoads_AnswersItsStoredValueAndKeepsIt()
        {
            string connectionString = CreateStore("pctr");
            using (Caching.Cache cache = Start("pctr", connectionString))
            {
                // The counter starts at 0, so adding 43 returns 43.
                cache.CreateDataType(new CounterEntry(0L, null, null), new CreateOrGetOperation("pc", DistributedDataType.Counter), LocalCacheFixture.Context());
                Assert.Equal(43, Counter(cache, 43));
                cache.CreateDataType(new DistributedDictionaryEntry(null, null), new CreateOrGetOperation("ph", DistributedDataType.Dictionary), LocalCacheFixture.Context());
                cache.CreateDataType(new ListEntry(null, null), new CreateOrGetOperation("pl", DistributedDataType.List), LocalCacheFixture.Context());
                // ph now has the field f1, and pl holds x, y, z.
                AddToHashAndList(cache, "f1", "a", "x", "y", "z");
                // Keys the store loads before its counters, so that the read below comes while it loads (some 200 ms).
                for (int i = 0; i < 2000; i++) LocalCacheFixture.Set(cache, "k" + i, "v" + i);
                Thread.Sleep(1500);
            }

            using (Caching.Cache restarted = Start("pctr", connectionString))
            {
                // Bucket 0 is not yet loaded right after Start, so the reads below run while
                // loading continues.
                Assert.False(restarted.Context.CacheImpl.IsBucketLoaded(0));
                // The hash and the list are readable, and writable, before loading ends.
                Assert.Equal(1, Count(restarted, "ph", DistributedDataType.Dictionary));
                Assert.Equal(new[] { "x", "y", "z" }, List(restarted));
                AddToHashAndList(restarted, "f2", "b", "w");
                ulong version = 0;
                object lockId = null;
                DateTime lockDate = DateTime.Now;
                // GetGroup reads the counter as GET does; the ref arguments are required by the
                // call and are not checked afterwards.
                CompressedValueEntry read = restarted.GetGroup("pc", LocalCacheFixture.Flag(), null, null, ref version, ref lockId, ref lockDate,
                    TimeSpan.Zero, LockAccessType.IGNORE_LOCK, null, LocalCacheFixture.Context());
                Assert.True(read?.Value != null && read.Type == EntryType.CounterValue);
                // The counter answers 43 before bucket 0 has loaded.
                Assert.Equal(43, Counter(restarted, 0));
                Assert.True(SpinWait.SpinUntil(() => restarted.Context.CacheImpl.IsBucketLoaded(0), TimeSpan.FromSeconds(30)));
                // Once loading ends, adding 1 gives 44, so the load did not put back a different
                // counter value.
                Assert.Equal(44, Counter(restarted, 1));
                Thread.Sleep(1500);
            }

            using (Caching.Cache again = Start("pctr", connectionString))
            {
                Assert.True(SpinWait.SpinUntil(() => again.Context.CacheImpl.IsBucketLoaded(0), TimeSpan.FromSeconds(30)));
                // The third start must load 44, the second field f2, and w appended after x, y, z.
                Assert.Equal(44, Counter(again, 0));
                Assert.Equal(2, Count(again, "ph", DistributedDataType.Dictionary));
                Assert.Equal(new[] { "x", "y", "z", "w" }, List(again));
            }
        }

        [Fact]
        public void ExportedDataImportedIntoANewStore_IsWhatTheCacheStartsWith()
        {
            string source = CreateStore("pcache", "source");
            using (Caching.Cache cache = Start("pcache", source, "source"))
            {
                LocalCacheFixture.Set(cache, "a", "1");
                LocalCacheFixture.Set(cache, "b", "2");
                Thread.Sleep(1500);
            }

            string exportRoot = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
            // The export of store "source" for cache "pcache" runs as a background job under the
            // key "pcache-ExportPersistenceData".
            PersistenceProvidersHandler.ExportPersistenceData(null, null, "pcache", PersistenceProviderType.LiteDB, "source", source, exportRoot, null, false, true);
            WaitForJob("pcache-ExportPersistenceData");
            // Single requires the export to create exactly one directory under exportRoot.
            string exported = Directory.GetDirectories(exportRoot).Single();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(exported, "MetaInfo.json")), TimeSpan.FromSeconds(30)));

            string target = CreateStore("pcache", "target");
            // The exported JSON is imported into the new store "target", as a job keyed by the
            // cache name.
            PersistenceProvidersHandler.ImportPersistenceData(null, null, null, "pcache", PersistenceProviderType.LiteDB, "target", target, exported, EXIMFormat.JSON, null);
            WaitForJob("pcache");

            using (Caching.Cache imported = Start("pcache", target, "target"))
            {
                // The cache started on the target store must begin with the exported items.
                Assert.Equal("1", LocalCacheFixture.Get(imported, "a"));
                Assert.Equal("2", LocalCacheFixture.Get(imported, "b"));
            }
        }

        private static void WaitForJob(string jobKey)
        {
            var clock = Stopwatch.StartNew();
            // WaitForJob polls every 50 ms until the job reports 100 percent, failing once 60 s
            // have passed.
            while (PersistenceProvidersHandler.GetMigrationJobPercentage(jobKey).Percentage < 100)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), jobKey + " did not finish");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void CacheStart_OnAStoreOwnedByAnotherCache_Fails()
        {
            // The store is created with "owner" as its cache name, so starting a cache named
            // "intruder" on it must throw with a message naming the owner.
            string connectionString = CreateStore("owner");
            var error = Assert.ThrowsAny<Exception>(() => Start("intruder", connectionString));
            Assert.Contains("ownership of another Cache \"owner\"", error.Message);
        }
    }
}
