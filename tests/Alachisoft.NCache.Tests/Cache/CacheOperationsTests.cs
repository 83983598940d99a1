/*
 * Checks the basic paths of a local cache built from config text by LocalCacheFixture: insert,
 * overwrite, get, contains, count, remove, clear and add. It also covers the store's size limit,
 * how values are handed to the socket server, and the refusals for a wrong cache name, a clustered
 * topology and a stopped cache. Values written through the fixture's Set come back as
 * UserBinaryObject bytes.
 */
using System;
using System.Collections;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cache
{
    public class CacheOperationsTests
    {
        [Fact]
        public void LocalCacheFromConfigServesInsertGetContainsCountRemoveClear()
        {
            Caching.Cache cache = Start("opsCache");
            try
            {
                Set(cache, "a", "1");
                Set(cache, "b", "2");
                // Setting a again overwrites it, so the count stays 2.
                Set(cache, "a", "3");

                Assert.Equal("3", Get(cache, "a"));
                Assert.Equal(2, cache.Count);
                Hashtable found = cache.Contains(new ArrayList { "a", "b", "c" }, Context());
                // Contains lists the keys it found under "items-found"; c is absent and left out.
                Assert.Equal(new object[] { "a", "b" }, ((ArrayList)found["items-found"]).ToArray());

                CompressedValueEntry removed = cache.Remove("a", Flag(), null, null, 0, LockAccessType.IGNORE_LOCK, null, Context());
                Assert.Equal("3", Encoding.UTF8.GetString(((UserBinaryObject)removed.Value).GetInternalArray()));
                // Removing a key that is already gone returns null rather than failing.
                Assert.Null(cache.Remove("a", Flag(), null, null, 0, LockAccessType.IGNORE_LOCK, null, Context()));
                Assert.Null(Get(cache, "a"));

                cache.Clear(Flag(), null, Context());
                Assert.Equal(0, cache.Count);
            }
            finally
            {
                cache.Stop();
            }
            // After Stop the cache reports itself as no longer running.
            Assert.False(cache.IsRunning);
        }

        [Fact]
        public void AddOfATakenKeyFailsWithKeyExistsAndKeepsTheValue()
        {
            Caching.Cache cache = Start("addCache");
            try
            {
                object value = UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes("x"), null);
                cache.Add("k", value, null, null, null, null, null, null, Flag(), null, null, Context(), null, null, null);

                object other = UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes("y"), null);
                OperationFailedException e = Assert.Throws<OperationFailedException>(() =>
                    cache.Add("k", other, null, null, null, null, null, null, Flag(), null, null, Context(), null, null, null));
                // The failed add leaves the first value in place.
                Assert.Equal(80002, e.ErrorCode);
                Assert.Equal("x", Get(cache, "k"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void StoreRefusesAnItemBeyondItsSizeAndFreesSpaceOnRemove()
        {
            Caching.Cache cache = Start("sizeCache", cacheSizeMb: 1);
            try
            {
                // Each value is 600 * 1024 = 614400 chars, so two values need 1228800 bytes. That
                // is more than the 1 MB (1048576 bytes) store, so the second set is refused.
                string half = new string('x', 600 * 1024);
                Set(cache, "first", half);
                Assert.Throws<OperationFailedException>(() => Set(cache, "second", half));
                Assert.Null(Get(cache, "second"));

                cache.Remove("first", Flag(), null, null, 0, LockAccessType.IGNORE_LOCK, null, Context());
                Set(cache, "second", half);
                // The test expects the size to be the value's length plus twice the key's length:
                // 614400 + 6 * 2 = 614412.
                Assert.Equal(half.Length + "second".Length * 2, cache.Size);
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void SocketServerGetsBinaryValuesAsTheyAreAndObjectsSerialized()
        {
            Caching.Cache cache = Start("formatCache");
            try
            {
                // Inserting the string itself, rather than its bytes as Set does, stores an object
                // instead of a binary value.
                cache.Insert("obj", "hello", null, null, null, null, null, null, Flag(), null, 0, LockAccessType.IGNORE_LOCK, null, null, Context(), null, null);
                Set(cache, "bin", "raw");

                ulong version = 0;
                object lockId = null;
                DateTime lockDate = DateTime.Now;
                CompressedValueEntry obj = cache.GetGroup("obj", Flag(), null, null, ref version, ref lockId, ref lockDate, TimeSpan.Zero, LockAccessType.IGNORE_LOCK, null, Context());
                CompressedValueEntry bin = cache.GetGroup("bin", Flag(), null, null, ref version, ref lockId, ref lockDate, TimeSpan.Zero, LockAccessType.IGNORE_LOCK, null, Context());

                Alachisoft.NCache.Common.BitSet flag = obj.Flag;
                // The object value is serialized for the client, and CompactBinaryFormatter under
                // the cache's name reads it back as hello.
                UserBinaryObject serialized = (UserBinaryObject)cache.SocketServerDataService.GetClientData(obj.Value, ref flag, null);
                Assert.Equal("hello", CompactBinaryFormatter.FromByteBuffer(serialized.GetInternalArray(), "formatCache"));
                // A binary value is handed over as the same instance.
                Assert.Same(bin.Value, cache.SocketServerDataService.GetClientData(bin.Value, ref flag, null));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void ConfigurationErrorsAndStoppedCacheAreRefused()
        {
            // Config written for cache one and created under the name other is refused.
            Assert.Throws<ConfigurationException>(() => Caching.Cache.CreateFromConfigString(LocalCacheFixture.Config("one"), "other"));

            Caching.Cache clustered = Caching.Cache.CreateFromConfigString(LocalCacheFixture.Config("pr", topology: "partitioned"), "pr");
            // A partitioned topology is built from config but refused at Start, and the cache
            // stays stopped.
            Assert.Throws<ConfigurationException>(() => clustered.Start());
            Assert.False(clustered.IsRunning);

            Caching.Cache cache = Start("stoppedCache");
            bool stoppedRaised = false;
            // The handler records whether the cache still reports itself running when the event is
            // raised, which the test expects to be true.
            cache.CacheStopped += (name, ctx) => stoppedRaised = name == "stoppedCache" && cache.IsRunning;
            cache.Stop();
            Assert.True(stoppedRaised);
            // Any operation on a stopped cache fails.
            Assert.Throws<OperationFailedException>(() => Get(cache, "a"));
        }
    }
}
