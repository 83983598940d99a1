/*
 * Checks that an older-API removed callback, wrapped by CacheItemRemovedCallbackWrapper, receives
 * the key, value and reason passed to the client-API delegate.
 */
using Alachisoft.NCache.Web.Caching;
using Xunit;

namespace Alachisoft.NCache.Tests.Client
{
    public class CompatibleCallbacksTests
    {
        [Fact]
        public void OldRemovedCallbackIsCalledThroughTheClientOneAndFoundAgain()
        {
            string seenKey = null;
            object seenValue = null;
            // Starting at Removed lets the assertion prove that the reason was overwritten with
            // Expired.
            CacheItemRemovedReason seenReason = CacheItemRemovedReason.Removed;
            CacheItemRemovedCallback old = (key, value, reason) => { seenKey = key; seenValue = value; seenReason = reason; };

            Alachisoft.NCache.Client.CacheItemRemovedCallback relayed = new CacheItemRemovedCallbackWrapper(old).Callback;
            relayed("k", 7, Alachisoft.NCache.Client.CacheItemRemovedReason.Expired);

            Assert.Equal("k", seenKey);
            Assert.Equal(7, seenValue);
            Assert.Equal(CacheItemRemovedReason.Expired, seenReason);
            // The delegate's Target equals a fresh wrapper of the same callback, so the wrapper
            // can be found again from the delegate.
            Assert.Equal(new CacheItemRemovedCallbackWrapper(old), relayed.Target);
        }
    }
}
