using System;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Bridging.Queues;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Tests.Cache;
using Xunit;

namespace Alachisoft.NCache.Tests.Bridge
{
    public class BridgeQueueTests
    {
        [Fact]
        public void SimpleQueueRefusesWhatWouldPassItsSizeUntilADequeueFreesRoom()
        {
            SimpleQueue queue = new SimpleQueue(100, null);
            Assert.Equal(EnqueuResult.Success, queue.Enqueue("k1", 60, 7, "src", 0));
            Assert.Equal(EnqueuResult.QueueFull, queue.Enqueue("k2", 50, 8, "src", 0));
            Assert.Equal("FULL ; ", queue.SimpleQueueStatus());

            Assert.Equal("k1", queue.Dequeue(out ulong version, out string src, out int redo));
            Assert.Equal(7UL, version);
            Assert.Equal(EnqueuResult.Success, queue.Enqueue("k2", 50, 8, "src", 0));
            Assert.Equal(1, queue.Count);
        }

        [Fact]
        public void HashQueueKeepsOperationsInItsCacheAndGivesThemBackInOrder()
        {
            Caching.Cache cache = LocalCacheFixture.Start("bridgeQueue");
            try
            {
                HashQueue queue = new HashQueue(cache, new StateTransferCorresponder(), new NCacheLogger(), "bridge", null);
                Assert.Equal(EnqueuResult.Success, queue.Enqueue(new BridgeOperation(BridgeOpCodes.Enqueue, "a", DateTime.UtcNow), new[] { 1 }, "src-cache"));
                Assert.Equal(EnqueuResult.Success, queue.Enqueue(new BridgeOperation(BridgeOpCodes.Enqueue, "b", DateTime.UtcNow), new[] { 1 }, "src-cache"));

                BridgeOperation first = queue.Dequeue(out object key, out ulong version, out string src);
                Assert.Equal("a", first.Key);
                Assert.Equal("src-cache", src);
                Assert.Equal("b", queue.Dequeue(out key, out version, out src).Key);
                Assert.Null(queue.Dequeue(out key, out version, out src));
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}
