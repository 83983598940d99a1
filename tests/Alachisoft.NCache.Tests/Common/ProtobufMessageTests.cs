/*
 * Serializes protobuf command messages to bytes and back with the ProtoBuf.Extended Serializer.
 * The tests cover nested messages with repeated fields, an enum field whose default is left out
 * unless set explicitly, zigzag encoding of a signed field, and unknown fields kept by a message
 * that does not declare them.
 */
using System.IO;
using Alachisoft.NCache.Common.Protobuf;
using ProtoBuf.Extended;
using Xunit;

namespace Alachisoft.NCache.Tests.Common
{
    public class ProtobufMessageTests
    {
        /// <summary>
        /// Returns the exact encoded bytes, so tests can compare wire output.
        /// </summary>
        private static byte[] Write<T>(T message)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, message);
                return stream.ToArray();
            }
        }

        private static T Read<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return Serializer.Deserialize<T>(stream);
        }

        [Fact]
        public void ListCommand_RoundTripsNestedMessagesAndLists()
        {
            var item = new CollectionItem { key = "k" };
            // data is a repeated bytes field whose list already exists, so items are added to it
            // rather than assigned.
            item.data.Add(new byte[] { 1, 2, 3 });
            var add = new ListAddWithoutIndex { method = ListAddWithoutIndex.Method.INSERTATHEAD };
            add.data.Add(item);
            var command = new ListCommand
            {
                type = ListCommand.Type.LIST_ADD_WITHOUT_INDEX,
                listAddWithoutIndex = add,
                requestId = 42,
                name = "orders",
                lockInfo = new LockInfo { lockId = "L", lockTimeout = 5000 }
            };

            var copy = Read<ListCommand>(Write(command));

            Assert.Equal(42, copy.requestId);
            Assert.Equal("orders", copy.name);
            Assert.Equal("L", copy.lockInfo.lockId);
            Assert.Equal(5000, copy.lockInfo.lockTimeout);
            Assert.Equal(ListAddWithoutIndex.Method.INSERTATHEAD, copy.listAddWithoutIndex.method);
            Assert.Equal("k", copy.listAddWithoutIndex.data[0].key);
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.listAddWithoutIndex.data[0].data[0]);
            // A nested message that was never set reads back as null.
            Assert.Null(copy.listGetItem);
        }

        [Fact]
        public void DefaultValue_IsWrittenOnlyWhenSetExplicitly()
        {
            var unset = Read<ListAddWithPivot>(Write(new ListAddWithPivot()));
            var set = Read<ListAddWithPivot>(Write(new ListAddWithPivot { method = ListAddWithPivot.Method.INSERTAFTER }));

            // INSERTAFTER is the default: the unset message reads it back but reports the field as
            // not written.
            Assert.False(unset.ShouldSerializemethod());
            Assert.Equal(ListAddWithPivot.Method.INSERTAFTER, unset.method);
            // Setting the default value explicitly still marks the field for writing, and that
            // mark survives the round trip.
            Assert.True(set.ShouldSerializemethod());
            Assert.Equal(ListAddWithPivot.Method.INSERTAFTER, set.method);
        }

        [Fact]
        public void ZigZagField_EncodesSmallNegativesInOneByte()
        {
            // Field 6, varint wire type: tag byte 0x30; zigzag(-1) is 1.
            Assert.Equal(new byte[] { 0x30, 0x01 }, Write(new CollectionNotifRegCommand { addCallbackId = -1 }));
            // Decoding the same two bytes gives -1 back.
            Assert.Equal(-1, Read<CollectionNotifRegCommand>(new byte[] { 0x30, 0x01 }).addCallbackId);
        }

        [Fact]
        public void UnknownFields_SurviveAPassThroughAnOlderMessage()
        {
            var newer = new DictionaryCommand { type = DictionaryCommand.Type.DICTIONARY_REMOVE, requestId = 9, name = "d" };

            // HashSetGetRandom knows only field 1; fields 6 and 7 are unknown to it.
            var passed = Read<HashSetGetRandom>(Write(newer));
            // Writing passed again must emit the kept unknown fields unchanged, so
            // DictionaryCommand recovers all three values.
            var back = Read<DictionaryCommand>(Write(passed));

            Assert.Equal(DictionaryCommand.Type.DICTIONARY_REMOVE, back.type);
            Assert.Equal(9, back.requestId);
            Assert.Equal("d", back.name);
        }
    }
}
