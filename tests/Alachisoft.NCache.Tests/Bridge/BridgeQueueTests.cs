/*
 * Unit tests for the bridge's queues. They cover the size limit of SimpleQueue, HashQueue keeping
 * operations in a local cache and returning them first in, first out, and the takeover path that
 * refills a replicator's queue from a HashQueue's pending keys. The takeover test wires a Bridge's
 * private _queue and _operationReplicators by reflection, then calls its private
 * PopulatePendingOperationKeys and PopulatePendingOperationsToReplicators in that order. The
 * HashQueue tests each start their own local cache and stop it in a finally.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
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
            // Capacity 100, in the same units as the size argument Enqueue takes.
            SimpleQueue queue = new SimpleQueue(100, null);
            Assert.Equal(EnqueuResult.Success, queue.Enqueue("k1", 60, 7, "src", 0));
            // 60 already held plus 50 is 110, over 100, so k2 is refused whole and nothing of it
            // is queued.
            Assert.Equal(EnqueuResult.QueueFull, queue.Enqueue("k2", 50, 8, "src", 0));
            // After the refusal the status string reports the queue as FULL.
            Assert.Equal("FULL ; ", queue.SimpleQueueStatus());

            // Dequeue returns the key and hands back the version 7 that was given to Enqueue.
            Assert.Equal("k1", queue.Dequeue(out ulong version, out string src, out int redo));
            Assert.Equal(7UL, version);
            // With k1 gone the queue holds 0, and 50 fits; Count 1 confirms only k2 remains.
            Assert.Equal(EnqueuResult.Success, queue.Enqueue("k2", 50, 8, "src", 0));
            Assert.Equal(1, queue.Count);
        }

        [Fact]
        public void HashQueueKeepsOperationsInItsCacheAndGivesThemBackInOrder()
        {
            Caching.Cache cache = LocalCacheFixture.Start("bridgeQueue");
            try
            {
                // Backed by the local cache "bridgeQueue", which holds the queued operations.
                HashQueue queue = new HashQueue(cache, new StateTransferCorresponder(), new NCacheLogger(), "bridge", null);
                Assert.Equal(EnqueuResult.Success, queue.Enqueue(new BridgeOperation(BridgeOpCodes.Enqueue, "a", DateTime.UtcNow), new[] { 1 }, "src-cache"));
                Assert.Equal(EnqueuResult.Success, queue.Enqueue(new BridgeOperation(BridgeOpCodes.Enqueue, "b", DateTime.UtcNow), new[] { 1 }, "src-cache"));

                // The source cache id given to Enqueue comes back with the operation.
                BridgeOperation first = queue.Dequeue(out object key, out ulong version, out string src);
                Assert.Equal("a", first.Key);
                Assert.Equal("src-cache", src);
                Assert.Equal("b", queue.Dequeue(out key, out version, out src).Key);
                // An empty queue returns null instead of blocking or throwing.
                Assert.Null(queue.Dequeue(out key, out version, out src));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void ATakeoverSendsEachPendingKeyToItsReplicatorWithItsOwnVersion()
        {
            Caching.Cache cache = LocalCacheFixture.Start("bridgePending");
            try
            {
                HashQueue queue = new HashQueue(cache, new StateTransferCorresponder(), new NCacheLogger(), "bridge", null);
                queue.Enqueue(new BridgeOperation(BridgeOpCodes.Enqueue, "a", DateTime.UtcNow), new[] { 1 }, "src-cache");
                queue.Enqueue(new BridgeOperation(BridgeOpCodes.Enqueue, "b", DateTime.UtcNow), new[] { 1 }, "src-cache");
                queue.Dequeue(out object sent, out ulong sentVersion, out string sentSource); // "a" went out before the takeover
                // Replicator id 1 matches both its key in _operationReplicators and the new[] { 1
                // } each operation was enqueued with.
                BridgeReplicator replicator = new BridgeReplicator(1, new Bridging.Configuration.TargetCacheCofiguration { CacheID = "dst.east" }, new NCacheLogger(), "active-active", false, false, false, null, "bridge", "bridge");
                Bridging.Bridge bridge = new Bridging.Bridge();
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                typeof(Bridging.Bridge).GetField("_queue", flags).SetValue(bridge, queue);
                ((Dictionary<int, BridgeReplicator>)typeof(Bridging.Bridge).GetField("_operationReplicators", flags).GetValue(bridge))[1] = replicator;

                // Keys are collected first, and the second call hands those keys to the
                // replicators.
                typeof(Bridging.Bridge).GetMethod("PopulatePendingOperationKeys", flags).Invoke(bridge, null);
                typeof(Bridging.Bridge).GetMethod("PopulatePendingOperationsToReplicators", flags).Invoke(bridge, null);

                ISimpleQueue replicatorQueue = (ISimpleQueue)typeof(BridgeReplicator).GetField("_queue", flags).GetValue(replicator);
                SortedDictionary<string, ulong> replicated = new SortedDictionary<string, ulong>();
                // Drains the replicator's queue until it returns null; SortedDictionary makes the
                // key order fixed whatever order they came out in.
                for (object key; (key = replicatorQueue.Dequeue(out ulong version, out string source, out int redo)) != null;)
                    replicated[(string)key] = version;
                // "a" reaches the replicator even though it was already dequeued, because it is
                // still in the queue's cache.
                Assert.Equal(new[] { "a", "b" }, replicated.Keys);
                // Each key's version equals the one FetchOperationFromCache returns for that key,
                // so each key carries its own version and not a shared one.
                Assert.Equal(queue.FetchOperationFromCache("a", out BridgeOperation a, out string aSource), replicated["a"]);
                Assert.Equal(queue.FetchOperationFromCache("b", out BridgeOperation b, out string bSource), replicated["b"]);
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}
