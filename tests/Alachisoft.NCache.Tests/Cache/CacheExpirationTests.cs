/*
 * Checks how timed items leave a local cache started through LocalCacheFixture. A fixed expiry
 * removes an item once its time passes, and an idle expiry is renewed by reads or by Touch. The
 * periodic clean-up drops expired items that are never read and raises ItemRemoved for each one,
 * while items set without a hint stay.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cache
{
    public class CacheExpirationTests
    {
        [Fact]
        public void AbsoluteExpiryRemovesTheItemOnceItsTimePasses()
        {
            Caching.Cache cache = Start("absCache");
            try
            {
                Set(cache, "k", "v", FixedExpiration.Create(null, DateTime.UtcNow.AddMilliseconds(300)));
                Set(cache, "forever", "v");
                Assert.Equal("v", Get(cache, "k"));

                // 400 ms is past the 300 ms expiry, so a read of k finds nothing, while the item
                // with no hint is still there.
                Thread.Sleep(400);
                Assert.Null(Get(cache, "k"));
                Assert.Equal("v", Get(cache, "forever"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void SlidingExpiryStaysWhileTouchedAndGoesWhenLeftIdle()
        {
            Caching.Cache cache = Start("slideCache");
            try
            {
                Set(cache, "read", "v", IdleExpiration.Create(null, TimeSpan.FromMilliseconds(1500)));
                Set(cache, "touched", "v", IdleExpiration.Create(null, TimeSpan.FromMilliseconds(1500)));
                // Four rounds of 500 ms add up to 2000 ms, longer than the 1500 ms idle window.
                // Both items survive only because each round reads one and touches the other.
                for (int i = 0; i < 4; i++)
                {
                    Thread.Sleep(500);
                    Assert.Equal("v", Get(cache, "read"));
                    cache.Touch(new List<string> { "touched" }, Context());
                }

                // After 2000 ms with no read or touch, more than the 1500 ms window, both items
                // must be gone.
                Thread.Sleep(2000);
                Assert.Null(Get(cache, "read"));
                Assert.Null(Get(cache, "touched"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void CleanupRemovesExpiredItemsNobodyReadsAndRaisesRemoved()
        {
            Caching.Cache cache = Start("cleanCache", cleanInterval: 1);
            try
            {
                List<ItemRemoveReason> reasons = new List<ItemRemoveReason>();
                // The handler may run on a thread other than the test's, so the list is locked
                // both when it is filled and when it is checked.
                cache.ItemRemoved += (key, value, reason, flag, ctx) => { lock (reasons) reasons.Add(reason); };

                Set(cache, "k1", "v", FixedExpiration.Create(null, DateTime.UtcNow.AddMilliseconds(100)));
                Set(cache, "k2", "v", FixedExpiration.Create(null, DateTime.UtcNow.AddMilliseconds(100)));
                Set(cache, "k3", "v");
                // A hint can be added to an item already in the cache, giving k3 the same 100 ms
                // expiry; for a key not in the cache the call returns false.
                Assert.True(cache.AddExpirationHint("k3", FixedExpiration.Create(null, DateTime.UtcNow.AddMilliseconds(100)), Context()));
                Assert.False(cache.AddExpirationHint("missing", FixedExpiration.Create(null, DateTime.UtcNow), Context()));

                // The clean-up runs each second; a loaded machine may run it late.
                for (int waited = 0; waited < 10000 && (cache.Count > 0 || reasons.Count < 3); waited += 100) Thread.Sleep(100);
                Assert.Equal(0, cache.Count);
                lock (reasons) Assert.Equal(new[] { ItemRemoveReason.Expired, ItemRemoveReason.Expired, ItemRemoveReason.Expired }, reasons);
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}
