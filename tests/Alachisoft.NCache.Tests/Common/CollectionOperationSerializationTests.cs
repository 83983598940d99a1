/*
 * Round-trips collection operations through CompactBinaryFormatter. Each copy must come back with
 * the same values and as the concrete types its code casts to. TextJsonValue is a small element
 * type that writes one string and compares by text, so copies can be checked by value. The tests
 * cover the base lock fields, fields set at several class levels, keyed and set collections, and
 * the difference between a null and an empty collection.
 */
using System;
using System.Linq;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Serialization.Formatters;
using Xunit;

namespace Alachisoft.NCache.Tests.Common
{
    /// <summary>
    /// A data structure value for the tests: a text that writes itself.
    /// </summary>
    public class TextJsonValue : ExtendedJsonValueBase
    {
        /// <summary>
        /// This is the only state. Serialize writes it, and Equals and GetHashCode compare it.
        /// </summary>
        public string Text;

        public TextJsonValue(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Writes just the text, so Deserialize must read back exactly this one string.
        /// </summary>
        public override void Serialize(CompactWriter writer) => writer.Write(Text);

        public override void Deserialize(CompactReader reader) => Text = reader.ReadString();

        /// <summary>
        /// Value equality lets Assert.Equal and SetEquals compare deserialized copies with new
        /// instances.
        /// </summary>
        public override bool Equals(object obj) => obj is TextJsonValue other && other.Text == Text;

        public override int GetHashCode() => Text.GetHashCode();

        public override JsonValueType JsonType => JsonValueType.Binary;

        /// <summary>
        /// Counts characters, not encoded bytes. ToUserBinaryObject uses the UTF-8 bytes instead.
        /// </summary>
        public override int Size => Text.Length;

        public override string ToJson() => Text;

        public override UserBinaryObject ToUserBinaryObject() => UserBinaryObject.CreateUserBinaryObject(System.Text.Encoding.UTF8.GetBytes(Text));
    }

    public class CollectionOperationSerializationTests
    {
        /// <summary>
        /// Writes and reads under the same cache name, "cache". The cast throws if the formatter
        /// returns another type.
        /// </summary>
        private static T RoundTrip<T>(T operation)
        {
            byte[] buffer = CompactBinaryFormatter.ToByteBuffer(operation, "cache");
            return (T)CompactBinaryFormatter.FromByteBuffer(buffer, "cache");
        }

        [Fact]
        public void ListBulkIndexRemove_RoundTripsBaseFieldsAndIndexes()
        {
            var operation = new ListBulkIndexRemoveOperation("orders", "lock-1", TimeSpan.FromSeconds(7))
            {
                Indexes = new ClusteredList<int> { 4, 0, 9 }
            };

            var copy = RoundTrip(operation);

            Assert.Equal("orders", copy.Name);
            // The constructor was not given a type, so the list operation supplies
            // DistributedDataType.List itself.
            Assert.Equal(DistributedDataType.List, copy.Type);
            Assert.Equal("lock-1", copy.LockId);
            Assert.Equal(TimeSpan.FromSeconds(7), copy.LockTimeout);
            // The order is kept as written: 4, 0, 9 is not sorted on the way through.
            Assert.Equal(new[] { 4, 0, 9 }, copy.Indexes);
            Assert.Equal(ListOperationType.BulkIndexRemove, copy.ListOperationBaseType);
        }

        [Fact]
        public void ChunkOperation_KeepsFieldsOfEveryLevelInOrder()
        {
            var operation = new GetHashSetChunkOperation("tags", DistributedDataType.HashSet, null, TimeSpan.Zero)
            {
                OperationType = CollectionOperation.OpType.GetChunk,
                Index = 3,
                Version = 12,
                Filter = KeyValuePairedEnumerationFilter.Values
            };

            var copy = RoundTrip(operation);

            // A null lock id comes back as null, not as an empty string.
            Assert.Null(copy.LockId);
            Assert.Equal(CollectionOperation.OpType.GetChunk, copy.OperationType);
            Assert.Equal(3, copy.Index);
            Assert.Equal(12, copy.Version);
            Assert.Equal(KeyValuePairedEnumerationFilter.Values, copy.Filter);
        }

        [Fact]
        public void KeyedAndSetCollections_ComeBackAsTheTypesTheOperationsCastTo()
        {
            var add = new DictionaryAddOperation("profile", null, TimeSpan.Zero)
            {
                OperationType = DictionaryAddOperation.OpType.Add,
                Collection = new HashVector<string, ExtendedJsonValueBase> { ["a"] = new TextJsonValue("1"), ["b"] = new TextJsonValue("2") }
            };
            var set = new HashSetAddOperation("members", null, TimeSpan.Zero)
            {
                Collection = new ClusteredHashSet<ExtendedJsonValueBase> { new TextJsonValue("x"), new TextJsonValue("y") }
            };

            var addCopy = RoundTrip(add);
            var setCopy = RoundTrip(set);

            Assert.Equal(DictionaryAddOperation.OpType.Add, addCopy.OperationType);
            // Looking up by key shows that the copy is a working dictionary.
            Assert.Equal(new TextJsonValue("2"), addCopy.Collection["b"]);
            Assert.Equal(2, addCopy.Collection.Count);
            Assert.Equal(DictionaryOperationType.DictionaryAdd, addCopy.DictionaryOperationBaseType);
            // SetEquals ignores order, so the reversed y, x still matches.
            Assert.True(setCopy.Collection.SetEquals(new ExtendedJsonValueBase[] { new TextJsonValue("y"), new TextJsonValue("x") }));
        }

        [Fact]
        public void NullAndEmptyCollections_StayDistinct()
        {
            var withNull = new ListRemoveWithoutIndexOperation("l", null, TimeSpan.Zero) { Collection = null };
            var withEmpty = new ListRemoveWithoutIndexOperation("l", null, TimeSpan.Zero) { Collection = new ClusteredList<ExtendedJsonValueBase>() };

            // Null must stay null and an empty list must stay an empty list, so the two are
            // checked separately.
            Assert.Null(RoundTrip(withNull).Collection);
            Assert.Empty(RoundTrip(withEmpty).Collection);
        }
    }
}
