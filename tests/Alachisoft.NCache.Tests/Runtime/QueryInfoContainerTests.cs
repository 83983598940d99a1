/*
 * Round-trips QueryInfoContainer, which packs query attributes, tags and named tags into one
 * buffer, and checks it through ToHashtable. A container can be filled from a Hashtable keyed by
 * section name or through the builders that WithQueryInfo and WithTagInfo return. With the
 * builders, each value must be counted with IncrementByteCount before it is added, so that
 * TotalSize matches what Serialize writes. RoundTrip enforces that match by requiring both spans
 * to end up empty.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.BinaryProtocol.QueryInfo;
using Xunit;

namespace Alachisoft.NCache.Tests.Runtime
{
    public class QueryInfoContainerTests
    {
        private static QueryInfoContainer RoundTrip(QueryInfoContainer container)
        {
            // TotalSize sizes the buffer exactly; any byte counted but not written, or written but
            // not counted, leaves span non-empty.
            byte[] bytes = new byte[container.TotalSize];
            Span<byte> span = bytes;
            container.Serialize(ref span);
            Assert.Equal(0, span.Length);

            Span<byte> read = bytes;
            var copy = new QueryInfoContainer(ref read);
            Assert.Equal(0, read.Length);
            return copy;
        }

        [Fact]
        public void SectionsBuiltFromTablesReadBack()
        {
            // The attribute list mixes int, string, double and DateTime so that each element type
            // must be read back as itself. The tag "ñew" needs more than one byte per character,
            // so string lengths must be counted in bytes.
            var table = new Hashtable
            {
                ["query-info"] = new Hashtable { [7] = new ArrayList { 12, "name", 3.5d, new DateTime(2020, 1, 2) } },
                ["tag-info"] = new Hashtable { ["type"] = "Shop.Product", ["tags-list"] = new ArrayList { "red", "ñew" } },
                ["named-tag-info"] = new Hashtable
                {
                    ["type"] = "Shop.Product",
                    ["named-tags-list"] = new Hashtable { ["price"] = 9.99m, ["owner"] = "bob" },
                    ["named-tags-types-list"] = new Hashtable { ["price"] = "System.Decimal", ["owner"] = "System.String" },
                },
            };

            // The second argument is the container's type name; the tables are rebuilt from the
            // bytes read, not from this object.
            Hashtable back = RoundTrip(new QueryInfoContainer(table, "Shop.Product")).ToHashtable();

            Assert.Equal(new ArrayList { 12, "name", 3.5d, new DateTime(2020, 1, 2) }, (ArrayList)((Hashtable)back["query-info"])[7]);
            var tags = (Hashtable)back["tag-info"];
            Assert.Equal("Shop.Product", tags["type"]);
            Assert.Equal(new ArrayList { "red", "ñew" }, (ArrayList)tags["tags-list"]);
            var named = (Hashtable)back["named-tag-info"];
            Assert.Equal(9.99m, ((Hashtable)named["named-tags-list"])["price"]);
            Assert.Equal("bob", ((Hashtable)named["named-tags-list"])["owner"]);
            Assert.Equal("System.Decimal", ((Hashtable)named["named-tags-types-list"])["price"]);
        }

        [Fact]
        public void SectionsBuiltWithBuildersReadBackAndSizeMatches()
        {
            var container = new QueryInfoContainer();
            QueryInfoBuilder query = container.WithQueryInfo("Shop.Order", 3);
            var attributes = new ArrayList { 5L, null, 'c' };
            // Each value is counted with its protocol type before AddAttributeValues. Skipping a
            // call would make TotalSize too small and break the length check in RoundTrip.
            query.IncrementByteCount(5L, BinaryProtocolDataType.Long);
            query.IncrementByteCount(null, BinaryProtocolDataType.Null);
            query.IncrementByteCount('c', BinaryProtocolDataType.Char);
            query.AddAttributeValues(attributes);
            // The name passed here does not become TypeName, which the later assert shows is still
            // the query-info type "Shop.Order".
            TagInfoBuilder tags = container.WithTagInfo("ignored");
            tags.IncrementByteCount("t1");
            tags.AddTagList(new ArrayList { "t1" });

            QueryInfoContainer copy = RoundTrip(container);

            Assert.Equal("Shop.Order", copy.TypeName);
            Assert.Equal(attributes, (ArrayList)((Hashtable)copy.ToHashtable()["query-info"])[3]);
            // No named tags were added, so that section is absent and the lookup yields null.
            Assert.Null(copy.ToHashtable()["named-tag-info"]);
        }

        [Fact]
        public void EmptyContainerIsOneZeroByte()
        {
            // A null table yields a header of 0, meaning no sections, and the container reads back
            // as empty.
            QueryInfoContainer copy = RoundTrip(new QueryInfoContainer(null, "x"));
            Assert.Equal(0, copy.queryInfoHeader);
            Assert.True(copy.IsEmpty);
        }

        [Fact]
        public void CountBeyondTheBufferIsRejected()
        {
            // The buffer declares a count larger than the bytes that follow it. The constructor
            // must throw InvalidDataException instead of reading past the end.
            byte[] bytes = { QueryInfoContainer.Flags.TAG_INFO, 1, 0, 0, 0, (byte)'T', 100, 0, 0, 0 };
            Assert.Throws<System.IO.InvalidDataException>(() =>
            {
                Span<byte> span = bytes;
                new QueryInfoContainer(ref span);
            });
        }
    }
}
