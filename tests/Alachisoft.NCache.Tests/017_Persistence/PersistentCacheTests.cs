using System;
using System.Collections;
using System.IO;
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
        private string CreateStore(string owner) => Convert.ToBase64String(EncryptionUtil.Encrypt(
            PersistenceProvidersHandler.CreatePersistenceProvider(true, "store", PersistenceProviderType.LiteDB,
                new Hashtable { ["Path"] = _root, ["CacheName"] = owner, ["CacheType"] = "local-cache" }).ConnectionString));

        private static Caching.Cache Start(string name, string connectionString)
        {
            string persistence =
                "<data-persistence store-name=\"store\">" +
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
        public void CacheStart_OnAStoreOwnedByAnotherCache_Fails()
        {
            string connectionString = CreateStore("owner");
            var error = Assert.ThrowsAny<Exception>(() => Start("intruder", connectionString));
            Assert.Contains("ownership of another Cache \"owner\"", error.Message);
        }
    }
}
