/*
 * Loads the Java read-through class test.CatalogReadThru through JReadThruProvider and checks what
 * it returns. A hit gives a loaded value with its item settings, a key it does not load gives
 * null, and a Java exception is thrown as JThrowable. All four tests share the "Java VM"
 * collection, so xUnit runs them one at a time.
 */
using System;
using System.Collections;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Xunit;

namespace Alachisoft.NCache.Tests.JNI
{
    [Collection("Java VM")]
    public class JReadThruProviderTests
    {
        private static IReadThruProvider Start()
        {
            IReadThruProvider provider = new JReadThruProvider("test.CatalogReadThru");
            // Init passes the prefix parameter and the cache name "books", and the loaded value is
            // built from both.
            provider.Init(new Hashtable { { "prefix", "db/" } }, "books");
            return provider;
        }

        [Fact]
        public void JavaProviderAnswersAMissWithItsValueAndItemSettings()
        {
            using IReadThruProvider provider = Start();

            ProviderCacheItem item = provider.LoadFromSource("isbn-1");

            // The value is the prefix, the cache name, a colon and the key: "db/" + "books" + ":"
            // + "isbn-1".
            Assert.Equal("db/books:isbn-1", JUTFString.toString(item.GetValue<JObject>()));
            Assert.True(item.IsJavaReadThrough);
            Assert.Equal("books", item.Group);
            Assert.Equal(CacheItemPriority.High, item.ItemPriority);
            Assert.Equal("new", Assert.Single(item.Tags).TagName);
            Assert.Equal(ExpirationType.Absolute, item.Expiration.Type);
            Assert.Equal(TimeSpan.FromSeconds(10), item.Expiration.ExpireAfter);
        }

        [Fact]
        public void NothingLoadedGivesNoItem()
        {
            using IReadThruProvider provider = Start();

            Assert.Null(provider.LoadFromSource("gone-1"));
            // Keys that the Java class does not load give null rather than an item.
            Assert.Null(provider.LoadFromSource("empty-1"));
            var items = provider.LoadFromSource(new[] { "isbn-2", "gone-2", "empty-2" });
            // The bulk call drops keys that have no item and returns only "isbn-2".
            Assert.Equal("isbn-2", Assert.Single(items).Key);
        }

        [Fact]
        public void JavaExceptionComesBackAsJThrowable()
        {
            using IReadThruProvider provider = Start();

            var error = Assert.Throws<JThrowable>(() => provider.LoadFromSource("boom"));

            Assert.Equal("java.lang.IllegalStateException: source down", error.Message);
            // The provider is still usable after a Java exception.
            Assert.NotNull(provider.LoadFromSource("isbn-3"));
        }

        [Fact]
        public void JavaConstructorFailureIsThrownByTheWrapper()
        {
            // The nested Java class throws in its constructor, and that error surfaces from the
            // .NET constructor.
            var error = Assert.Throws<JThrowable>(() => new JReadThruProvider("test.CatalogReadThru$Offline"));

            Assert.Equal("java.lang.IllegalStateException: source unreachable", error.Message);
        }
    }
}
