/*
 * Checks item locks on a local cache. A lock is held by the lock id it returns, and a second Lock
 * fails and reports the holder's id. Unlock frees the item only when given that id, Remove and
 * Insert with another id are refused, and a lock ends by itself once its timeout passes.
 */
using System;
using System.Threading;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Runtime.Exceptions;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cache
{
    public class CacheLockingTests
    {
        [Fact]
        public void LockedItemRefusesASecondLockAndFreesOnUnlock()
        {
            Caching.Cache cache = Start("lockCache");
            try
            {
                Set(cache, "k", "v");
                Assert.True(cache.Lock("k", TimeSpan.FromMinutes(1), out object lockId, out DateTime _, Context()));

                // A failed Lock reports the current holder's id through its out argument.
                Assert.False(cache.Lock("k", TimeSpan.FromMinutes(1), out object holder, out DateTime _, Context()));
                Assert.Equal(lockId, holder);

                // An unlock with an id other than the holder's leaves the lock in place, so the
                // next Lock still fails.
                cache.Unlock("k", "not-the-holder", false, Context());
                Assert.False(cache.Lock("k", TimeSpan.FromMinutes(1), out object _, out DateTime _, Context()));

                cache.Unlock("k", lockId, false, Context());
                Assert.True(cache.Lock("k", TimeSpan.FromMinutes(1), out object _, out DateTime _, Context()));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void LockGuardsRemoveAndInsertUnlessIgnoredAndEndsWithItsTimeout()
        {
            Caching.Cache cache = Start("lockRulesCache");
            try
            {
                // Locking a key that isn't in the cache fails.
                Assert.False(cache.Lock("missing", TimeSpan.FromMinutes(1), out object _, out DateTime _, Context()));

                Set(cache, "k", "v");
                Assert.True(cache.Lock("k", TimeSpan.FromMilliseconds(300), out object lockId, out DateTime _, Context()));

                Assert.Throws<OperationFailedException>(() =>
                    cache.Remove("k", Flag(), null, "other", 0, LockAccessType.DEFAULT, null, Context()));
                Assert.Throws<OperationFailedException>(() =>
                    cache.Insert("k", "w", null, null, null, null, null, null, Flag(), "other", 0, LockAccessType.DEFAULT, null, null, Context(), null, null));
                // The fixture's Set writes through the lock, as the read after it shows.
                Set(cache, "k", "ignored-lock");
                Assert.Equal("ignored-lock", Get(cache, "k"));

                Assert.True(cache.Lock("k", TimeSpan.FromMilliseconds(300), out lockId, out DateTime _, Context()));
                // Waiting 400 ms outlasts the 300 ms lock, so a new Lock succeeds without any
                // unlock.
                Thread.Sleep(400);
                Assert.True(cache.Lock("k", TimeSpan.FromMinutes(1), out object _, out DateTime _, Context()));
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}
