using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
    public class PersistentCacheTests : IDisposable
    {
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-pcache-" + Guid.NewGuid().ToString("N"));

        public PersistentCacheTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "install"));
            Directory.CreateSymbolicLink(Path.Combine(_root, "install", "lib"), AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Path.Combine(_root, "install"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            Directory.Delete(_root, true);
        }

        // The store made for a cache as the management side makes it, and its connection string as the config holds it.
        private string CreateStore(string owner, string store = "store") => Convert.ToBase64String(EncryptionUtil.Encrypt(
            PersistenceProvidersHandler.CreatePersistenceProvider(true, store, PersistenceProviderType.LiteDB,
                new Hashtable { ["Path"] = _root, ["CacheName"] = owner, ["CacheType"] = "local-cache" }).ConnectionString));

        private static Caching.Cache Start(string name, string connectionString, string store = "store")
        {
            string persistence =
                "<data-persistence store-name=\"" + store + "\">" +
                "<provider-settings provider-type=\"LiteDB\" connection-string=\"" + connectionString + "\"/>" +
                "<operation-setting persistence-interval=\"100\"/>" +
                "</data-persistence>";
            string config = LocalCacheFixture.Config(name).Replace("</cache-settings>", persistence + "</cache-settings>");
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(config, name);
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
                LocalCacheFixture.Set(cache, "a", "4");
                cache.Remove("c", LocalCacheFixture.Context());
                Thread.Sleep(1500);
            }

            using (Caching.Cache restarted = Start("pcache", connectionString))
            {
                Assert.Equal("4", LocalCacheFixture.Get(restarted, "a"));
                Assert.Equal("2", LocalCacheFixture.Get(restarted, "b"));
                Assert.Null(LocalCacheFixture.Get(restarted, "c"));
                Assert.True(SpinWait.SpinUntil(() => restarted.Count == 2, TimeSpan.FromSeconds(30)));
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
            PersistenceProvidersHandler.ExportPersistenceData(null, null, "pcache", PersistenceProviderType.LiteDB, "source", source, exportRoot, null, false, true);
            WaitForJob("pcache-ExportPersistenceData");
            string exported = Directory.GetDirectories(exportRoot).Single();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(exported, "MetaInfo.json")), TimeSpan.FromSeconds(30)));

            string target = CreateStore("pcache", "target");
            PersistenceProvidersHandler.ImportPersistenceData(null, null, null, "pcache", PersistenceProviderType.LiteDB, "target", target, exported, EXIMFormat.JSON, null);
            WaitForJob("pcache");

            using (Caching.Cache imported = Start("pcache", target, "target"))
            {
                Assert.Equal("1", LocalCacheFixture.Get(imported, "a"));
                Assert.Equal("2", LocalCacheFixture.Get(imported, "b"));
            }
        }

        private static void WaitForJob(string jobKey)
        {
            var clock = Stopwatch.StartNew();
            while (PersistenceProvidersHandler.GetMigrationJobPercentage(jobKey).Percentage < 100)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), jobKey + " did not finish");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void CacheStart_OnAStoreOwnedByAnotherCache_Fails()
        {
            string connectionString = CreateStore("owner");
            var error = Assert.ThrowsAny<Exception>(() => Start("intruder", connectionString));
            Assert.Contains("ownership of another Cache \"owner\"", error.Message);
        }
    }
}
