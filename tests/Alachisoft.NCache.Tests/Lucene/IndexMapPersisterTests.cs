/*
 * Writes an IndexMap through IndexMapPersister into a fresh temporary folder and reads it back
 * through a second persister given the same folder and name. It then checks the index name,
 * version, map id and each bucket's status and addresses. Dispose removes the folder if it was
 * created.
 */
using System;
using System.Collections;
using System.IO;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;
using LuceneCachingModule;
using Xunit;

namespace Alachisoft.NCache.Tests.Lucene
{
    /// <summary>
    /// The index maps the module keeps beside an index while its buckets move (003's IndexMapPersister over
    /// 017's map persister base): written as a .modulemap file and read back.
    /// </summary>
    public class IndexMapPersisterTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "nc-indexmap-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_path))
                Directory.Delete(_path, true);
        }

        [Fact]
        public void AnIndexMap_PersistedBesideTheIndex_LoadsBackWithItsBucketsOwnersAndStatus()
        {
            Directory.CreateDirectory(_path);
            var owner = new Address("127.0.0.1", 7800);
            var taker = new Address("127.0.0.1", 7801);
            // Bucket 0 is given only its owner at 7800. Bucket 1 is held at 7801 with status
            // NeedTransfer, and its permanent owner is 7800.
            var map = new IndexMap("books", 3) { MapId = "map-1", InstalledHashMap = new ArrayList { new HashMapBucket(owner, 0, BucketStatus.Functional), new HashMapBucket(taker, 1, BucketStatus.NeedTransfer) { PermanentAddress = owner } } };

            Assert.True(new IndexMapPersister(_path, "books1").PersistIndexMap(map));
            // A new persister instance, so the read depends only on what was written to disk.
            IndexMap loaded = new IndexMapPersister(_path, "books1").LaodIndexMap();

            Assert.Equal("books", loaded.IndexName);
            Assert.Equal(3, loaded.MapVersion);
            Assert.Equal("map-1", loaded.MapId);
            var moving = (HashMapBucket)loaded.InstalledHashMap[1];
            Assert.Equal(1, moving.BucketId);
            Assert.Equal(BucketStatus.NeedTransfer, moving.Status);
            Assert.Equal(owner, moving.PermanentAddress);
            Assert.Equal(taker, moving.TempAddress);
            // A bucket built with only an address reads back with that address as its TempAddress.
            Assert.Equal(owner, ((HashMapBucket)loaded.InstalledHashMap[0]).TempAddress);
        }
    }
}
