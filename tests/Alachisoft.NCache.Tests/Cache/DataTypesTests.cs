/*
 * Runs lists, queues, sets, dictionaries and counters through a local cache. Each test creates the
 * type under a key with CreateDataType, drives it with operation objects and reads it back through
 * the same cache. Values go in as UTF-8 bytes wrapped in BinaryJsonValue and come out through the
 * reverse conversion. The counter replay tests skip the cache and apply an origin entry's
 * idempotent change to a second entry, checking that a replay leaves the replica matching the
 * origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Collections;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Counter;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Caching.DataTypes.Queue;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cache
{
    /// <summary>
    /// Lists, queues, sets, dictionaries and counters through the cache, called the way the RESP
    /// data type gateway calls them.
    /// </summary>
    public class DataTypesTests
    {
        /// <summary>
        /// Wraps the UTF-8 bytes of the text as a binary JSON value, the form every list, queue,
        /// set and dictionary value takes in these tests.
        /// </summary>
        private static ExtendedJsonValueBase V(string text)
        {
            return new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(text), null));
        }

        /// <summary>
        /// Reverses V by decoding the full object bytes as UTF-8.
        /// </summary>
        private static string S(ExtendedJsonValueBase value)
        {
            return Encoding.UTF8.GetString(value.ToUserBinaryObject().GetFullObject());
        }

        private static List<string> S(IEnumerable<ExtendedJsonValueBase> values)
        {
            return values.Select(S).ToList();
        }

        /// <summary>
        /// Creates the data type under the key. The type check test shows this fails when the key
        /// already holds a data type, even one of the same type.
        /// </summary>
        internal static void Create(Caching.Cache cache, string key, DistributedDataType type, DataTypeEntry entry)
        {
            cache.CreateDataType(entry, new CreateOrGetOperation(key, type), Context());
        }

        /// <summary>
        /// The operation type decides where the values go: AddRange appends them in the order
        /// given, and InsertAtHead puts them in front, as the list test shows.
        /// </summary>
        internal static void Push(Caching.Cache cache, string key, ListAddWithoutIndexOperation.OpType type, params string[] values)
        {
            ListAddWithoutIndexOperation op = new ListAddWithoutIndexOperation(key, null, TimeSpan.Zero);
            op.Collection = new ClusteredList<ExtendedJsonValueBase>(values.Select(V));
            op.OperationType = type;
            cache.ListAddWithoutIndex(op, Context());
        }

        internal static List<string> Range(Caching.Cache cache, string key)
        {
            // Index 0 with a count of int.MaxValue reads the whole list.
            ListGetBulkOperation op = new ListGetBulkOperation(key, null, TimeSpan.Zero) { Index = 0, Count = int.MaxValue };
            return S(cache.ListGetBulk(op, Context()));
        }

        /// <summary>
        /// Throws for a key that holds nothing.
        /// </summary>
        private static int Count(Caching.Cache cache, string key, DistributedDataType type)
        {
            CollectionOperation op = new CollectionOperation(key, type, null, TimeSpan.Zero) { OperationType = CollectionOperation.OpType.GetCount };
            return cache.GetCollectionCount(op, Context());
        }

        [Fact]
        public void ListPushesInsertsReadsAndRemoves()
        {
            Caching.Cache cache = Start("listCache");
            try
            {
                Create(cache, "l", DistributedDataType.List, new ListEntry(null, null));
                Push(cache, "l", ListAddWithoutIndexOperation.OpType.AddRange, "b", "c");
                // b and c are appended, then a is put in front, giving a, b, c.
                Push(cache, "l", ListAddWithoutIndexOperation.OpType.InsertAtHead, "a");
                Assert.Equal(new[] { "a", "b", "c" }, Range(cache, "l"));

                // With OpType.Update the value at index 1 is replaced rather than shifted, so a,
                // b, c becomes a, B, c.
                cache.ListInsertWithIndex(new ListInsertWithIndexOperation("l", null, TimeSpan.Zero)
                    { Index = 1, Item = V("B"), OperationType = ListInsertWithIndexOperation.OpType.Update }, Context());
                ListGetItemOperation item = new ListGetItemOperation("l", null, TimeSpan.Zero) { Index = 1, OperationType = ListGetItemOperation.OpType.GetFromIndex };
                Assert.Equal("B", S(cache.ListGetItem(item, Context())));

                // With Arg1 0 and this op type, the item at index 0 is removed, so a, B, c becomes
                // B, c.
                cache.ListRemoveWithIndex(new ListRemoveWithIndexOperation("l", null, TimeSpan.Zero)
                    { Arg1 = 0, OperationType = ListRemoveWithIndexOperation.OpType.AddRange }, Context());
                Assert.Equal(new[] { "B", "c" }, Range(cache, "l"));
                Assert.Equal(2, Count(cache, "l", DistributedDataType.List));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void ListRangeRemovalStopsAtTheEndAndTrimKeepsTheGivenSpan()
        {
            Caching.Cache cache = Start("trimCache");
            try
            {
                Create(cache, "l", DistributedDataType.List, new ListEntry(null, null));
                Push(cache, "l", ListAddWithoutIndexOperation.OpType.AddRange, "a", "b", "c", "d", "e");
                // Removal from index 3 with a count of 10 stops at the end of the five-item list,
                // taking only d and e.
                cache.ListRemoveWithIndex(new ListRemoveWithIndexOperation("l", null, TimeSpan.Zero)
                    { Arg1 = 3, Arg2 = 10, OperationType = ListRemoveWithIndexOperation.OpType.RemoveWithReturnValue }, Context());
                Assert.Equal(new[] { "a", "b", "c" }, Range(cache, "l"));

                // Resize with Arg1 1 and Arg2 1 keeps only index 1 through index 1 of a, b, c,
                // which is b.
                cache.ListRemoveWithIndex(new ListRemoveWithIndexOperation("l", null, TimeSpan.Zero)
                    { Arg1 = 1, Arg2 = 1, OperationType = ListRemoveWithIndexOperation.OpType.Resize }, Context());
                Assert.Equal(new[] { "b" }, Range(cache, "l"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void QueueDequeuesInEnqueueOrderAndAnEmptyQueueGivesNothing()
        {
            Caching.Cache cache = Start("queueCache");
            try
            {
                Create(cache, "q", DistributedDataType.Queue, new QueueEntry(null, null));
                cache.QueueEnqueue(new QueueEnqueueOperation("q", null, TimeSpan.Zero)
                    { Collection = new ClusteredList<ExtendedJsonValueBase> { V("1"), V("2") }, OperationType = QueueOperationBase.OpType.EnqueueBulk }, Context());

                QueueDequeueOperation dequeue = new QueueDequeueOperation("q", null, TimeSpan.Zero) { OperationType = QueueDequeueOperation.OpType.Dequeue };
                // Each dequeue returns one value, in enqueue order.
                Assert.Equal(new[] { "1" }, S(cache.QueueDequeue(dequeue, Context())));
                Assert.Equal(new[] { "2" }, S(cache.QueueDequeue(dequeue, Context())));
                // An empty queue gives null, not an empty list.
                Assert.Null(cache.QueueDequeue(dequeue, Context()));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void SetKeepsDistinctMembersAndPopRemovesOne()
        {
            Caching.Cache cache = Start("setCache");
            try
            {
                Create(cache, "s", DistributedDataType.Set, new HashSetEntry(null, null));
                cache.HashSetAdd(new HashSetAddOperation("s", null, TimeSpan.Zero)
                    { Collection = new ClusteredHashSet<ExtendedJsonValueBase> { V("x"), V("y") } }, Context());
                // Adding x again leaves the set at two members.
                cache.HashSetAdd(new HashSetAddOperation("s", null, TimeSpan.Zero)
                    { Collection = new ClusteredHashSet<ExtendedJsonValueBase> { V("x") } }, Context());
                Assert.Equal(2, Count(cache, "s", DistributedDataType.Set));
                Assert.True(cache.HashSetContains(new HashSetContainsOperation("s", null, TimeSpan.Zero) { Item = V("y") }, Context()));

                // Only y is a member, so one removal is counted and z is ignored.
                int removed = cache.HashSetRemove(new HashSetRemoveOperation("s", null, TimeSpan.Zero)
                    { Collection = new ClusteredHashSet<ExtendedJsonValueBase> { V("y"), V("z") } }, Context());
                Assert.Equal(1, removed);

                // x is the only member left, so the random pop must return it; on the now empty
                // set, Values is null.
                Assert.Equal("x", S(cache.HashSetRemoveRndom(new HashSetRemoveRandomOperation("s", null, TimeSpan.Zero), Context()).Values[0]));
                Assert.Null(cache.HashSetRemoveRndom(new HashSetRemoveRandomOperation("s", null, TimeSpan.Zero), Context()).Values);
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void DictionaryAddsGetsAndRemovesFields()
        {
            Caching.Cache cache = Start("dictCache");
            try
            {
                Create(cache, "h", DistributedDataType.Dictionary, new DistributedDictionaryEntry(null, null));
                // OpType.Update lets a later add overwrite a field that already exists, as the
                // second call does for f1.
                DictionaryAddOperation add = new DictionaryAddOperation("h", null, TimeSpan.Zero)
                {
                    OperationType = DictionaryAddOperation.OpType.Update,
                    Collection = new HashVector<string, ExtendedJsonValueBase> { { "f1", V("1") }, { "f2", V("2") } }
                };
                cache.DictionaryAdd(add, Context());
                add.Collection = new HashVector<string, ExtendedJsonValueBase> { { "f1", V("one") } };
                cache.DictionaryAdd(add, Context());

                // Missing fields are skipped, so values come back for f1 and f2 only, in request
                // order.
                DictionaryGetOperation get = new DictionaryGetOperation("h", null, TimeSpan.Zero) { Collection = new ClusteredList<string> { "f1", "nope", "f2" } };
                Assert.Equal(new[] { "one", "2" }, S(cache.DictionaryGet(get, Context())));

                DictionaryRemoveOperation remove = new DictionaryRemoveOperation("h", null, TimeSpan.Zero)
                    { OperationType = DictionaryRemoveOperation.OpType.Remove, Collection = new ClusteredList<string> { "f1", "nope" } };
                // The count covers removed fields only, since nope was never there.
                Assert.Equal(1, cache.DictionaryRemove(remove, Context()));
                Assert.False(cache.DictionaryContains(new DictionaryContainsOperation("h", null, TimeSpan.Zero)
                    { Key = "f1", OperationType = DictionaryContainsOperation.OpType.Key }, Context()));
                Assert.Equal(1, Count(cache, "h", DistributedDataType.Dictionary));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void CounterAddsSubtractsSetsAndAnOverflowLeavesItAsItWas()
        {
            Caching.Cache cache = Start("counterCache");
            try
            {
                Create(cache, "c", DistributedDataType.Counter, new CounterEntry(0L, null, null));
                // 0 + 5 = 5, then 5 - 7 = -2, then Set replaces the value with long.MaxValue; each
                // call returns the new value.
                CounterOperation op = new CounterOperation("c", null, TimeSpan.Zero) { Value = 5, OperationType = CounterOperation.OpType.Add };
                Assert.Equal(5, cache.CounterOperations(op, Context()));
                op.OperationType = CounterOperation.OpType.Subtract;
                op.Value = 7;
                Assert.Equal(-2, cache.CounterOperations(op, Context()));
                op.OperationType = CounterOperation.OpType.Set;
                op.Value = long.MaxValue;
                Assert.Equal(long.MaxValue, cache.CounterOperations(op, Context()));

                op.OperationType = CounterOperation.OpType.Add;
                op.Value = 1;
                // long.MaxValue + 1 overflows, and the read after it shows the counter kept
                // long.MaxValue.
                Assert.Throws<OverflowException>(() => cache.CounterOperations(op, Context()));
                Assert.Equal(long.MaxValue, cache.CounterGetOperation(new CounterGetOperation("c", null, TimeSpan.Zero), Context()));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void ANameHoldingAnotherTypeIsReportedAsNotOfTheTypeAndAMissingOneAsAbsent()
        {
            Caching.Cache cache = Start("typeCache");
            try
            {
                // GetDataType gives false for a key that holds nothing and true for a key holding
                // the type asked for.
                Assert.False(cache.GetDataType(new CreateOrGetOperation("l", DistributedDataType.List), Context()));
                Create(cache, "l", DistributedDataType.List, new ListEntry(null, null));
                Assert.True(cache.GetDataType(new CreateOrGetOperation("l", DistributedDataType.List), Context()));

                // Asking for a set under a key that holds a list throws with a message containing
                // "is not a", and creating a set there fails the same way.
                Exception wrong = Assert.ThrowsAny<Exception>(() => cache.GetDataType(new CreateOrGetOperation("l", DistributedDataType.Set), Context()));
                Assert.Contains("is not a", wrong.Message);
                Exception again = Assert.ThrowsAny<Exception>(() => Create(cache, "l", DistributedDataType.Set, new HashSetEntry(null, null)));
                Assert.Contains("is not a", again.Message);
                // Creating a list again where one already exists also fails, and counting a
                // missing key throws.
                Assert.ThrowsAny<Exception>(() => Create(cache, "l", DistributedDataType.List, new ListEntry(null, null)));
                Assert.ThrowsAny<Exception>(() => Count(cache, "missing", DistributedDataType.List));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void ChunksWalkTheWholeListAndAChangeBetweenChunksEndsTheWalk()
        {
            Caching.Cache cache = Start("chunkCache");
            try
            {
                Create(cache, "l", DistributedDataType.List, new ListEntry(null, null));
                // Four items of 400 * 1024 chars each are added. The first chunk is expected not
                // to be the last, so it holds fewer than all four.
                string big = new string('x', 400 * 1024);
                Push(cache, "l", ListAddWithoutIndexOperation.OpType.AddRange, big, big, big, big);

                GetCollectionChunkOperation op = new GetCollectionChunkOperation("l", DistributedDataType.List, null, TimeSpan.Zero) { OperationType = CollectionOperation.OpType.GetChunk };
                GetCollectionChunkResponse first = (GetCollectionChunkResponse)cache.GetCollectionChunk(op, Context());
                Assert.False(first.IsLastChunk);
                int seen = first.DataChunk.Count;
                // The next index and the version from the first response are fed back, and the
                // version then stays in op for the rest of the walk.
                op.Index = first.NextIndex;
                op.Version = first.Version;
                GetCollectionChunkResponseBase next = cache.GetCollectionChunk(op, Context());
                seen += ((GetCollectionChunkResponse)next).DataChunk.Count;
                while (!next.IsLastChunk)
                {
                    op.Index = next.NextIndex;
                    next = cache.GetCollectionChunk(op, Context());
                    seen += ((GetCollectionChunkResponse)next).DataChunk.Count;
                }
                Assert.Equal(4, seen);

                // The index goes back to the second chunk, and the push that follows changes the
                // list. The version stored in op is then stale, and the call throws
                // InvalidOperationException.
                op.Index = first.NextIndex;
                Push(cache, "l", ListAddWithoutIndexOperation.OpType.InsertAtTail, "y");
                Assert.Throws<InvalidOperationException>(() => cache.GetCollectionChunk(op, Context()));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void AReplayedChangeAppliesOnceOnAReplica()
        {
            // Two entries stand for an origin and a replica, both starting at 0; the replica gets
            // only the recorded change, not the operation.
            CounterEntry origin = new CounterEntry(0L, null, null);
            CounterEntry replica = new CounterEntry(0L, null, null);
            CounterOperation op = new CounterOperation("c", null, TimeSpan.Zero) { Value = 3 };

            // IncrementBy moves the origin to 3 and returns the change as an idempotent operation.
            // Applying it twice to the replica leaves 3, not 6.
            var change = origin.IncrementBy(op, Context()).IdempotentOperation;
            replica.ExecuteIdempotentOperation((Caching.DataTypes.IdempotentOperations.CounterIdempotentOperation)change);
            replica.ExecuteIdempotentOperation((Caching.DataTypes.IdempotentOperations.CounterIdempotentOperation)change);
            Assert.Equal(3, replica.CounterValue);
        }

        [Fact]
        public void ReplayedSubtractionAndSetLeaveTheReplicaAtTheOriginsValue()
        {
            CounterEntry origin = new CounterEntry(10L, null, null);
            CounterEntry replica = new CounterEntry(10L, null, null);

            // The origin goes to 10 - 3 = 7, and the replayed change brings the replica to the
            // same 7.
            var subtraction = origin.DecrementBy(new CounterOperation("c", null, TimeSpan.Zero) { Value = 3, OperationType = CounterOperation.OpType.Subtract }, Context()).IdempotentOperation;
            replica.ExecuteIdempotentOperation((Caching.DataTypes.IdempotentOperations.CounterIdempotentOperation)subtraction);
            Assert.Equal(7, replica.CounterValue);

            // After the replayed set, both entries hold the same value: 50, as set on the origin.
            var set = origin.SetValue(new CounterOperation("c", null, TimeSpan.Zero) { Value = 50, OperationType = CounterOperation.OpType.Set }, Context()).IdempotentOperation;
            replica.ExecuteIdempotentOperation((Caching.DataTypes.IdempotentOperations.CounterIdempotentOperation)set);
            Assert.Equal(origin.CounterValue, replica.CounterValue);
        }

        [Fact]
        public void ChunksWalkTheWholeQueueAndAnEmptyQueueIsOneLastChunk()
        {
            Caching.Cache cache = Start("queueChunkCache");
            try
            {
                Create(cache, "q", DistributedDataType.Queue, new QueueEntry(null, null));
                // Index -1 starts the walk, and on an empty queue the first chunk is already the
                // last.
                GetCollectionChunkOperation op = new GetCollectionChunkOperation("q", DistributedDataType.Queue, null, TimeSpan.Zero) { OperationType = CollectionOperation.OpType.GetChunk, Index = -1 };
                Assert.True(cache.GetCollectionChunk(op, Context()).IsLastChunk);

                cache.QueueEnqueue(new QueueEnqueueOperation("q", null, TimeSpan.Zero)
                    { Collection = new ClusteredList<ExtendedJsonValueBase> { V("1"), V("2") }, OperationType = QueueOperationBase.OpType.EnqueueBulk }, Context());
                // The two small items fit in one chunk, which is also the last, and come back in
                // enqueue order.
                GetCollectionChunkResponse chunk = (GetCollectionChunkResponse)cache.GetCollectionChunk(op, Context());
                Assert.Equal(new[] { "1", "2" }, S(chunk.DataChunk));
                Assert.True(chunk.IsLastChunk);
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}
