/*
 * Runs in-process caches whose configuration carries a read-through provider section and reads
 * keys through them with each read mode. CatalogSource and WatchedCatalogSource are .NET providers
 * loaded by class name from this test assembly; the Java test names a class in a jar instead.
 * ReadThruCache splices the provider XML into the shared local-cache configuration, starts the
 * cache and reads one key with GetGroup, returning the stored bytes. Other tests cover an item
 * removed once its custom dependency's flag file appears, and the round trip of named tags through
 * the provider serialization helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Serialization;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Exceptions;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.ReadThru
{
    /// <summary>A .NET read-through provider: "title:" + the prefix parameter + the key; nothing for keys starting "gone".</summary>
    public class CatalogSource : IReadThruProvider
    {
        /// <summary>
        /// Init sets it to the prefix parameter, the cache id and a colon; with prefix "db/" and
        /// cache "readThruCache", key "isbn-1" loads "db/readThruCache:isbn-1".
        /// </summary>
        private string _prefix;

        public void Init(IDictionary parameters, string cacheId) { _prefix = (string)parameters["prefix"] + cacheId + ":"; }

        public ProviderCacheItem LoadFromSource(string key)
        {
            // A null for "gone" keys means nothing was found; the first test checks nothing is
            // stored for it.
            return key.StartsWith("gone") ? null : new ProviderCacheItem(_prefix + key);
        }

        public IDictionary<string, ProviderCacheItem> LoadFromSource(ICollection<string> keys) { return null; }

        public ProviderDataTypeItem<IEnumerable> LoadDataTypeFromSource(string key, DistributedDataType dataType) { return null; }

        public void Dispose() { }
    }

    /// <summary>A .NET read-through provider whose items depend on the "flags" provider's flag file named after the key.</summary>
    public class WatchedCatalogSource : IReadThruProvider
    {
        public void Init(IDictionary parameters, string cacheId) { }

        public ProviderCacheItem LoadFromSource(string key)
        {
            // Each item depends on a flag file named after its key, checked by the provider
            // registered as "flags"; for "isbn-1" that is "isbn-1.flag".
            return new ProviderCacheItem("title:" + key) { Dependency = new CustomDependency("flags", new Dictionary<string, string> { ["flag"] = key + ".flag" }) };
        }

        public IDictionary<string, ProviderCacheItem> LoadFromSource(ICollection<string> keys) { return null; }

        public ProviderDataTypeItem<IEnumerable> LoadDataTypeFromSource(string key, DistributedDataType dataType) { return null; }

        public void Dispose() { }
    }

    internal static class ReadThruCache
    {
        /// <summary>
        /// Builds a provider section for the given class and full-name, with a "prefix" parameter
        /// of "db/", appends any extra settings XML, and inserts both just before the shared
        /// configuration's closing cache-settings tag.
        /// </summary>
        public static Caching.Cache Start(string name, string fullName, string className, string settings = "", int cleanInterval = 15)
        {
            string provider =
                "<backing-source><read-thru enabled=\"True\">" +
                "  <provider provider-name=\"Catalog\" assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" + className + "\" full-name=\"" + fullName + "\" default-provider=\"True\">" +
                "    <parameter name=\"prefix\" value=\"db/\"/>" +
                "  </provider>" +
                "</read-thru></backing-source>" + settings;
            // The dependency test passes a clean interval of 1 instead of the default 15, so its
            // changed item is gone within the five-second wait.
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(Alachisoft.NCache.Tests.Cache.LocalCacheFixture.Config(name, 64, cleanInterval).Replace("</cache-settings>", provider + "</cache-settings>"), name);
            // Reads fail on a cache that is not started; callers stop it in a finally block.
            cache.Start();
            return cache;
        }

        /// <summary>
        /// With no provider name the configured provider still answers, as it is marked default;
        /// the first test also passes "catalog" in lower case for the configured "Catalog" and
        /// expects it found.
        /// </summary>
        public static byte[] Read(Caching.Cache cache, string key, ReadMode mode, string providerName = null)
        {
            // Version, lock id and lock date are passed by ref for the call to fill in; locks are
            // ignored for this read.
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.Now;
            CompressedValueEntry entry = cache.GetGroup(key, Flag(), null, null, ref version, ref lockId, ref lockDate,
                TimeSpan.Zero, LockAccessType.IGNORE_LOCK, new ReadThruOptions(mode, providerName), Context());
            // A miss gives null; otherwise the value is taken as a UserBinaryObject and its
            // internal byte array returned, which the tests decode as UTF-8.
            return entry == null ? null : ((UserBinaryObject)entry.Value).GetInternalArray();
        }
    }

    public class ReadThruTests
    {
        [Fact]
        public void DotNetProviderAnswersAMissAndTheItemStaysInTheCache()
        {
            Caching.Cache cache = ReadThruCache.Start("readThruCache", "CatalogSource.dll", typeof(CatalogSource).FullName);
            try
            {
                // ReadMode.None does not call the provider, so the key is still missing.
                Assert.Null(ReadThruCache.Read(cache, "isbn-1", ReadMode.None));
                Assert.Equal("db/readThruCache:isbn-1", Encoding.UTF8.GetString(ReadThruCache.Read(cache, "isbn-1", ReadMode.ReadThru, "catalog")));
                // Get, from the shared fixture, sees the value, which shows the loaded item was
                // stored in the cache.
                Assert.Equal("db/readThruCache:isbn-1", Get(cache, "isbn-1"));

                // A key already cached is returned as it is under ReadThru; only ReadThruForced
                // reloads it from the provider.
                Set(cache, "isbn-2", "stale");
                Assert.Equal("stale", Encoding.UTF8.GetString(ReadThruCache.Read(cache, "isbn-2", ReadMode.ReadThru)));
                Assert.Equal("db/readThruCache:isbn-2", Encoding.UTF8.GetString(ReadThruCache.Read(cache, "isbn-2", ReadMode.ReadThruForced)));

                // The null for a "gone" key stores nothing, so the count stays at the two isbn
                // keys.
                Assert.Null(ReadThruCache.Read(cache, "gone-1", ReadMode.ReadThru));
                Assert.Equal(2, cache.Count);
                // Naming a provider that is not configured fails with OperationFailedException.
                Assert.Throws<OperationFailedException>(() => ReadThruCache.Read(cache, "isbn-3", ReadMode.ReadThru, "noSuchProvider"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void ItemReadThroughWithACustomDependencyGoesOnceItChanges()
        {
            // A new temporary folder, handed to the flags provider as its folder parameter.
            string folder = Directory.CreateTempSubdirectory("readThruDep").FullName;
            // Registers the test's flag-file provider under the name "flags" that
            // WatchedCatalogSource's dependency refers to; it goes in as extra settings after the
            // backing-source section.
            string flags = "<custom-dependency enabled=\"True\"><provider provider-name=\"flags\" assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" +
                typeof(Client.FlagFileDependencyProvider).FullName + "\" full-name=\"Flags.dll\" default-provider=\"False\">" +
                "<parameter name=\"folder\" value=\"" + folder + "\"/></provider></custom-dependency>";
            Caching.Cache cache = ReadThruCache.Start("readThruDepCache", "WatchedCatalog.dll", typeof(WatchedCatalogSource).FullName, flags, 1);
            try
            {
                Assert.Equal("title:isbn-1", Encoding.UTF8.GetString(ReadThruCache.Read(cache, "isbn-1", ReadMode.ReadThru)));
                Assert.Equal("title:isbn-2", Encoding.UTF8.GetString(ReadThruCache.Read(cache, "isbn-2", ReadMode.ReadThru)));

                // Creating isbn-1's flag file changes only that item's dependency.
                File.WriteAllText(Path.Combine(folder, "isbn-1.flag"), "");
                // Polls up to 50 times at 100 ms, about five seconds, stopping as soon as the item
                // is gone.
                for (int i = 0; i < 50 && Get(cache, "isbn-1") != null; i++)
                    Thread.Sleep(100);

                Assert.Null(Get(cache, "isbn-1"));
                // isbn-2 has no flag file, so it stays cached.
                Assert.Equal("title:isbn-2", Get(cache, "isbn-2"));
            }
            finally
            {
                cache.Stop();
            }
        }
    }

    public class ProviderUtilTests
    {
        [Fact]
        public void NamedTagsComeBackWithTheTypesTheyWereWrittenWith()
        {
            // Tags of four types, int, decimal, DateTime and string, so each type's round trip is
            // checked.
            ProviderCacheItem item = new ProviderCacheItem("v") { NamedTags = new NamedTagsDictionary() };
            item.NamedTags.Add("pages", 320);
            item.NamedTags.Add("price", 12.5m);
            item.NamedTags.Add("published", new DateTime(2020, 5, 1));
            item.NamedTags.Add("title", "Dune");

            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            // Writes the tags with a compact writer, then rewinds so the reader starts at the
            // first byte.
            Alachisoft.NCache.Cache.Caching.DatasourceProviders.ProviderUtil.SerializeNamedTags(new Alachisoft.NCache.Runtime.Serialization.IO.CompactWriter(stream), item);
            stream.Position = 0;
            var reader = new Alachisoft.NCache.Runtime.Serialization.IO.CompactReader(stream);
            // The written form opens with a boolean, read and expected true, before the tags
            // themselves.
            Assert.True(reader.ReadBoolean());
            NamedTagsDictionary read = Alachisoft.NCache.Cache.Caching.DatasourceProviders.ProviderUtil.DeserializeNamedTags(reader);

            // Copies the entries into a Hashtable for lookup by name; the boxed comparisons then
            // also need the same runtime type, so 320 read back as a long would fail.
            Hashtable tags = new Hashtable();
            foreach (DictionaryEntry tag in read)
                tags[tag.Key] = tag.Value;
            Assert.Equal(320, tags["pages"]);
            Assert.Equal(12.5m, tags["price"]);
            Assert.Equal(new DateTime(2020, 5, 1), tags["published"]);
            Assert.Equal("Dune", tags["title"]);
        }
    }

    /// <summary>
    /// Tests that start the Java VM share this collection, so they do not run in parallel with one
    /// another.
    /// </summary>
    [Collection("Java VM")]
    public class JavaReadThruTests
    {
        [Fact]
        public void JavaProviderAnswersAMissAndItsExceptionComesBack()
        {
            // The provider class is named from catalog.jar, so the read goes through the Java VM.
            Caching.Cache cache = ReadThruCache.Start("javaReadThruCache", "catalog.jar", "test.CatalogReadThru");
            try
            {
                // A Java string or number is stored as the text every client reads.
                byte[] stored = ReadThruCache.Read(cache, "isbn-1", ReadMode.ReadThru);
                // The Java provider builds the same text as CatalogSource: prefix, cache id, colon
                // and key.
                Assert.Equal("db/javaReadThruCache:isbn-1", Encoding.UTF8.GetString(stored));
                // A second read without read-through returns the same bytes, so the Java value was
                // stored.
                Assert.Equal(stored, ReadThruCache.Read(cache, "isbn-1", ReadMode.None));
                // A number from the Java provider comes back as its decimal text.
                Assert.Equal("42", Encoding.UTF8.GetString(ReadThruCache.Read(cache, "stock-1", ReadMode.ReadThru)));

                // An exception thrown by the Java provider reaches the caller as a JThrowable
                // whose message is the Java class name and message.
                JThrowable error = Assert.Throws<JThrowable>(() => ReadThruCache.Read(cache, "boom", ReadMode.ReadThru));
                Assert.Equal("java.lang.IllegalStateException: source down", error.Message);
                // A null reference in .NET code once the VM runs stays an exception (the process ended: "stack smashing detected").
                string unset = Environment.GetEnvironmentVariable("JAVA_READ_THRU_TESTS_UNSET");
                Assert.Throws<NullReferenceException>(() => unset.Length);
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}
