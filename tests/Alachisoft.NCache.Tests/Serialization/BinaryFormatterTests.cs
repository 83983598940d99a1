using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Alachisoft.NCache.Serialization.Formatters;
using Xunit;

namespace Alachisoft.NCache.Tests.Serialization
{
    public class Customer { public string Name; public Customer Referrer; }
    public class LineItem { public string Sku; public int Quantity; public Customer Owner; }
    public class Order
    {
        public string Id;
        public Customer Buyer;
        public Customer Payer;
        public LineItem[] Items;
        public int[] Counts;
        public List<LineItem> Extra;
        public decimal Total;
        public DateTime Placed;
        public object Tag;
    }
    public class TypeHolder { public Type Kind; }
    public class Point { public int X; }
    public class Shelf { public Dictionary<string, int> Counts; }
    public class Tagged : ISerializable
    {
        public string[] Tags;
        public Tagged() { }
        protected Tagged(SerializationInfo info, StreamingContext context) { Tags = (string[])info.GetValue("Tags", typeof(string[])); }
        public void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue("Tags", Tags);
    }
    public class SentAsPoint : ISerializable
    {
        public void GetObjectData(SerializationInfo info, StreamingContext context) { info.SetType(typeof(Point)); info.AddValue("X", 5); }
    }
    public class PointDoubler : ISurrogateSelector, ISerializationSurrogate
    {
        public void ChainSelector(ISurrogateSelector selector) { }
        public ISurrogateSelector GetNextSelector() => null;
        public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector) { selector = this; return type == typeof(Point) ? this : null; }
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context) => info.AddValue("X", ((Point)obj).X);
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) => new Point { X = info.GetInt32("X") * 2 };
    }

    public class BinaryFormatterTests
    {
        [Fact]
        public void GraphWithSharedReferenceAndArrayRoundTrips()
        {
            var ann = new Customer { Name = "ann" };
            ann.Referrer = ann;
            var order = new Order
            {
                Id = "o-1", Buyer = ann, Payer = ann,
                Items = new[] { new LineItem { Sku = "a", Quantity = 2, Owner = ann }, null },
                Counts = new[] { 3, 4 },
                Extra = new List<LineItem> { new LineItem { Sku = "b" } },
                Total = 12.5m, Placed = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), Tag = 42,
            };

            var copy = new BinaryFormatter().RoundTrip(order);

            Assert.Equal("o-1", copy.Id);
            Assert.Equal("ann", copy.Buyer.Name);
            Assert.Same(copy.Buyer, copy.Payer);
            Assert.Same(copy.Buyer, copy.Buyer.Referrer);
            Assert.Same(copy.Buyer, copy.Items[0].Owner);
            Assert.Equal(2, copy.Items[0].Quantity);
            Assert.Null(copy.Items[1]);
            Assert.Equal(new[] { 3, 4 }, copy.Counts);
            Assert.Equal("b", copy.Extra[0].Sku);
            Assert.Equal(12.5m, copy.Total);
            Assert.Equal(order.Placed, copy.Placed);
            Assert.Equal(DateTimeKind.Utc, copy.Placed.Kind);
            Assert.Equal(42, copy.Tag);
        }

        // A root array of a user class is the first use of its assembly, and a Type value travels
        // as a marked string: both must come back as written.
        [Fact]
        public void RootArrayOfClassesWithTypeValuesRoundTrips()
        {
            var copy = new BinaryFormatter().RoundTrip(new[] { new TypeHolder { Kind = typeof(int) } });

            Assert.Equal(typeof(int), copy[0].Kind);
        }

        [Fact]
        public void ConsecutiveGraphsInOneStreamAreReadInTurn()
        {
            var formatter = new BinaryFormatter();
            using var ms = new MemoryStream();
            formatter.Serialize(ms, new Customer { Name = "first" });
            formatter.Serialize(ms, new Customer { Name = "second" });
            ms.Position = 0;

            Assert.Equal("first", ((Customer)formatter.Deserialize(ms)).Name);
            Assert.Equal("second", ((Customer)formatter.Deserialize(ms)).Name);
        }

        [Fact]
        public void ReadingPastTheLastGraphFailsInsteadOfStartingOver()
        {
            var formatter = new BinaryFormatter();
            using var ms = new MemoryStream();
            formatter.Serialize(ms, new Customer { Name = "only" });
            ms.Position = 0;

            Assert.Equal("only", ((Customer)formatter.Deserialize(ms)).Name);
            Assert.Throws<EndOfStreamException>(() => formatter.Deserialize(ms));
        }

        // Records and encodings of the format that this writer never emits but other writers do:
        // ClassWithId reusing metadata, a library declared inline, a run of nulls, and primitives
        // as the format encodes them (decimal as text, DateTime kind in the top bits, UTF-8 char).
        [Fact]
        public void ReadsRecordsOtherWritersEmit()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            Header(w);
            w.Write((byte)16); w.Write(1); w.Write(7);                      // ArraySingleObject id 1, 7 elements
            w.Write((byte)12); w.Write(2); w.Write(typeof(Point).Assembly.FullName);
            w.Write((byte)5); w.Write(3); w.Write(typeof(Point).FullName);  // ClassWithMembersAndTypes
            w.Write(1); w.Write("X"); w.Write((byte)0); w.Write((byte)8); w.Write(2); w.Write(7);
            w.Write((byte)1); w.Write(4); w.Write(3); w.Write(9);            // ClassWithId id 4 -> metadata 3
            w.Write((byte)13); w.Write((byte)2);                            // two nulls
            w.Write((byte)8); w.Write((byte)5); w.Write("1.25");            // decimal
            w.Write((byte)8); w.Write((byte)13); w.Write(new DateTime(2021, 5, 6).Ticks | (1L << 62));
            w.Write((byte)8); w.Write((byte)3); w.Write(new byte[] { 0xC3, 0xA9 }); // 'é'
            w.Write((byte)11);
            ms.Position = 0;

            var arr = (object[])new BinaryFormatter().Deserialize(ms);

            Assert.Equal(7, ((Point)arr[0]).X);
            Assert.Equal(9, ((Point)arr[1]).X);
            Assert.Null(arr[2]);
            Assert.Null(arr[3]);
            Assert.Equal(1.25m, arr[4]);
            Assert.Equal(new DateTime(2021, 5, 6, 0, 0, 0, DateTimeKind.Utc), arr[5]);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)arr[5]).Kind);
            Assert.Equal('é', arr[6]);
        }

        // Another reader of the format takes what this writer writes: libraries and objects share
        // one id space, and the header's root id names the root.
        [Fact]
        public void GraphIsReadByTheFrameworkNrbfDecoder()
        {
            var ann = new Customer { Name = "ann" };
            var bytes = new BinaryFormatter().SerializeToBytes(new LineItem { Sku = "a", Quantity = 2, Owner = ann });

            var root = (System.Formats.Nrbf.ClassRecord)System.Formats.Nrbf.NrbfDecoder.Decode(new MemoryStream(bytes));

            Assert.Equal(typeof(LineItem).FullName, root.TypeName.FullName);
            Assert.Equal("a", root.GetString("Sku"));
            Assert.Equal("ann", root.GetClassRecord("Owner").GetString("Name"));
        }

        // Another writer puts a class's members in declaration order: each is read into the field it names.
        [Fact]
        public void MembersInAnotherWritersOrderReadIntoTheFieldsTheyName()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            Header(w);
            w.Write((byte)12); w.Write(2); w.Write(typeof(LineItem).Assembly.FullName);
            w.Write((byte)5); w.Write(1); w.Write(typeof(LineItem).FullName);       // ClassWithMembersAndTypes
            w.Write(2); w.Write("Sku"); w.Write("Quantity"); w.Write((byte)1); w.Write((byte)0); w.Write((byte)8); w.Write(2);
            w.Write((byte)6); w.Write(3); w.Write("a"); w.Write(2);
            w.Write((byte)11);
            ms.Position = 0;

            var item = (LineItem)new BinaryFormatter().Deserialize(ms);

            Assert.Equal(("a", 2), (item.Sku, item.Quantity));
        }

        // The list's array is referred to and written after the list, as the format has it.
        [Fact]
        public void ListOfClassesIsReadByTheFrameworkNrbfDecoder()
        {
            var bytes = new BinaryFormatter().SerializeToBytes(new List<LineItem> { new LineItem { Sku = "a", Quantity = 2 } });

            var list = (System.Formats.Nrbf.ClassRecord)System.Formats.Nrbf.NrbfDecoder.Decode(new MemoryStream(bytes));
            var item = (System.Formats.Nrbf.ClassRecord)((System.Formats.Nrbf.SZArrayRecord<System.Formats.Nrbf.SerializationRecord>)list.GetArrayRecord("_items")).GetArray()[0];

            Assert.Equal(("a", 2), (item.GetString("Sku"), item.GetInt32("Quantity")));
        }

        // A dictionary's pairs are referred to and written after the root, as the format has it.
        [Fact]
        public void DictionaryInAFieldIsReadByTheFrameworkNrbfDecoderAndRoundTrips()
        {
            var shelf = new Shelf { Counts = new Dictionary<string, int> { ["a"] = 2 } };
            var bytes = new BinaryFormatter().SerializeToBytes(shelf);

            var root = (System.Formats.Nrbf.ClassRecord)System.Formats.Nrbf.NrbfDecoder.Decode(new MemoryStream(bytes));
            var pair = (System.Formats.Nrbf.ClassRecord)((System.Formats.Nrbf.SZArrayRecord<System.Formats.Nrbf.SerializationRecord>)root.GetClassRecord("Counts").GetArrayRecord("KeyValuePairs")).GetArray()[0];

            Assert.Equal(("a", 2), (pair.GetString("key"), pair.GetInt32("value")));
            Assert.Equal(2, new BinaryFormatter().RoundTrip(shelf).Counts["a"]);
        }

        // An ISerializable's array comes after it: its constructor runs once the array is read, on the object shared.
        [Fact]
        public void ISerializableWithAnArrayMemberRoundTripsSharedAndWhole()
        {
            var tagged = new Tagged { Tags = new[] { "a", "b" } };
            var back = new BinaryFormatter().RoundTrip(new List<Tagged> { tagged, tagged });

            Assert.Equal(new[] { "a", "b" }, back[0].Tags);
            Assert.Same(back[0], back[1]);
        }

        // A List<T> as other writers lay it out: its array's elements refer forward to the items
        // written after the array.
        [Fact]
        public void ListWhoseArrayRefersForwardReadsBack()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            Header(w);
            w.Write((byte)12); w.Write(2); w.Write(typeof(Point).Assembly.FullName);
            w.Write((byte)4); w.Write(1); w.Write(typeof(List<Point>).FullName);    // SystemClassWithMembersAndTypes
            w.Write(3); w.Write("_items"); w.Write("_size"); w.Write("_version");
            w.Write((byte)2); w.Write((byte)0); w.Write((byte)0); w.Write((byte)8); w.Write((byte)8);
            w.Write((byte)9); w.Write(3); w.Write(2); w.Write(2);                    // _items -> id 3
            w.Write((byte)7); w.Write(3); w.Write((byte)0); w.Write(1); w.Write(2);  // BinaryArray id 3, Point[2]
            w.Write((byte)4); w.Write(typeof(Point).FullName); w.Write(2);
            w.Write((byte)9); w.Write(4); w.Write((byte)9); w.Write(5);              // forward references
            w.Write((byte)5); w.Write(4); w.Write(typeof(Point).FullName);
            w.Write(1); w.Write("X"); w.Write((byte)0); w.Write((byte)8); w.Write(2); w.Write(7);
            w.Write((byte)1); w.Write(5); w.Write(4); w.Write(9);
            w.Write((byte)11);
            ms.Position = 0;

            var list = (List<Point>)new BinaryFormatter().Deserialize(ms);

            Assert.Equal(new[] { 7, 9 }, list.ConvertAll(p => p.X));
        }

        // The order's array is referred to and written after the object array, whose element refers forward to it.
        [Fact]
        public void ObjectArrayElementReferringForwardReadsBack()
        {
            var order = new Order { Counts = new[] { 3 } };
            var back = new BinaryFormatter().RoundTrip(new object[] { order, order.Counts });

            Assert.Same(((Order)back[0]).Counts, back[1]);
        }

        // A rectangular array's primitive elements are raw values, as its declared element type has it.
        [Fact]
        public void RectangularIntArrayIsReadByTheFrameworkNrbfDecoderAndRoundTrips()
        {
            var grid = new[,] { { 1, 2 }, { 3, 4 } };
            var bytes = new BinaryFormatter().SerializeToBytes(grid);

            var record = (System.Formats.Nrbf.ArrayRecord)System.Formats.Nrbf.NrbfDecoder.Decode(new MemoryStream(bytes));

            Assert.Equal(grid, (int[,])record.GetArray(typeof(int[,])));
            Assert.Equal(grid, new BinaryFormatter().RoundTrip(grid));
        }

        // A type that its GetObjectData redirects with SetType is read back as that type.
        [Fact]
        public void TypeSetInGetObjectDataIsTheTypeReadBack()
        {
            var back = new BinaryFormatter().RoundTrip<object>(new SentAsPoint());

            Assert.Equal(5, Assert.IsType<Point>(back).X);
        }

        // An array whose lower bound is not zero is read back into its own indices.
        [Fact]
        public void ArrayWithNonzeroLowerBoundRoundTrips()
        {
            var arr = Array.CreateInstance(typeof(int), new[] { 2 }, new[] { 1 });
            arr.SetValue(7, 2);
            var back = (Array)new BinaryFormatter().RoundTrip<object>(arr);

            Assert.Equal((1, 7), (back.GetLowerBound(0), (int)back.GetValue(2)));
        }

        // A surrogate's SetObjectData may hand back another object than the one it was given: that object is the one read.
        [Fact]
        public void ObjectASurrogateReturnsIsTheObjectRead()
        {
            var back = new BinaryFormatter { SurrogateSelector = new PointDoubler() }.RoundTrip(new Point { X = 5 });

            Assert.Equal(10, back.X);
        }

        // A class record without member types names its library after the member names (unless it is a system class).
        [Fact]
        public void ClassWithMembersRecordReadsItsLibrary()
        {
            var bytes = Bytes(w =>
            {
                Header(w);
                w.Write((byte)12); w.Write(2); w.Write(typeof(Point).Assembly.FullName);
                w.Write((byte)3); w.Write(1); w.Write(typeof(Point).FullName); w.Write(1); w.Write("X"); w.Write(2);
                w.Write((byte)8); w.Write((byte)8); w.Write(7);
                w.Write((byte)11);
            });

            Assert.Equal(7, ((Point)new BinaryFormatter().Deserialize(new MemoryStream(bytes))).X);
        }

        // A payload with its own header inside an array, whose array refers forward to a point written after it.
        [Fact]
        public void ForwardReferenceInsideAnEmbeddedPayloadIsResolved()
        {
            var bytes = Bytes(w =>
            {
                Header(w);
                w.Write((byte)16); w.Write(1); w.Write(1);
                w.Write((byte)0); w.Write(1); w.Write(1); w.Write(1); w.Write(0);
                w.Write((byte)16); w.Write(10); w.Write(1); w.Write((byte)9); w.Write(11);
                w.Write((byte)12); w.Write(2); w.Write(typeof(Point).Assembly.FullName);
                w.Write((byte)5); w.Write(11); w.Write(typeof(Point).FullName);
                w.Write(1); w.Write("X"); w.Write((byte)0); w.Write((byte)8); w.Write(2); w.Write(7);
                w.Write((byte)11);
                w.Write((byte)11);
            });

            var outer = (object[])new BinaryFormatter().Deserialize(new MemoryStream(bytes));

            Assert.Equal(7, ((Point)((object[])outer[0])[0]).X);
        }

        public static IEnumerable<object[]> MalformedStreams()
        {
            yield return new object[] { new byte[] { 5, 1, 0, 0, 0 }, typeof(SerializationException), "Expected SerializedStreamHeader" };
            yield return new object[] { new byte[] { 0, 1, 0 }, typeof(EndOfStreamException), null };
            yield return new object[] { Bytes(w => { Header(w); w.Write((byte)99); }), typeof(SerializationException), "Unexpected top-level record type" };
            yield return new object[] { Bytes(w => { Header(w); w.Write((byte)16); w.Write(1); w.Write(1); w.Write((byte)99); w.Write((byte)0xAB); }),
                typeof(SerializationException), "Unexpected inline record type: 99 (value=99)" };
        }

        [Theory]
        [MemberData(nameof(MalformedStreams))]
        public void MalformedStreamRaisesTheNamedError(byte[] bytes, Type expected, string message)
        {
            var ex = Record.Exception(() => new BinaryFormatter().Deserialize(new MemoryStream(bytes)));

            Assert.IsType(expected, ex);
            if (message != null) Assert.Contains(message, ex.Message);
        }

        private static void Header(BinaryWriter w)
        {
            w.Write((byte)0); w.Write(1); w.Write(-1); w.Write(1); w.Write(0);
        }

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) write(w);
            return ms.ToArray();
        }
    }
}
