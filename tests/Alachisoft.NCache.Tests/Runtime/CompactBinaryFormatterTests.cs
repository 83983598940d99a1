/*
 * Round-trips object graphs through CompactBinaryFormatter, using test types that write themselves
 * field by field. Node covers strings, numbers, dates, nested objects, arrays, collections, an
 * enum and bytes. Pair has no parameterless constructor, and PairV2 with RenamingBinder lets a
 * binder map Pair's serialized type name to another type on read. The tests check the byte-buffer
 * and stream forms, binder use, and refusal of an unsupported type or an altered buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Serialization.Formatters;
using Xunit;

namespace Alachisoft.NCache.Tests.Runtime
{
    /// <summary>
    /// Deserialize must read in the same order, with matching calls, as Serialize writes.
    /// Reference-typed and enum fields go through WriteObject/ReadObject, so nulls and values typed
    /// as object come back.
    /// </summary>
    public class Node : ICompactSerializable
    {
        public string Name;
        public int Weight;
        public DateTime Stamp;
        public Node Child;
        public Node[] Siblings;
        public int[] Scores;
        public object Tag;
        public List<string> Labels;
        public Dictionary<string, Node> Index;
        public DistributedDataType Kind;
        public byte[] Payload;

        private Node()
        {
        }

        public Node(string name)
        {
            Name = name;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Name);
            writer.Write(Weight);
            writer.Write(Stamp);
            writer.WriteObject(Child);
            writer.WriteObject(Siblings);
            writer.WriteObject(Scores);
            writer.WriteObject(Tag);
            writer.WriteObject(Labels);
            writer.WriteObject(Index);
            // Kind is written as an object and cast back from ReadObject in Deserialize.
            writer.WriteObject(Kind);
            writer.Write(Payload);
        }

        public void Deserialize(CompactReader reader)
        {
            Name = reader.ReadString();
            Weight = reader.ReadInt32();
            Stamp = reader.ReadDateTime();
            Child = (Node)reader.ReadObject();
            Siblings = (Node[])reader.ReadObject();
            // ReadObjectAs<int[]> and the casts around it read the same WriteObject form.
            Scores = reader.ReadObjectAs<int[]>();
            Tag = reader.ReadObject();
            Labels = (List<string>)reader.ReadObject();
            Index = (Dictionary<string, Node>)reader.ReadObject();
            Kind = (DistributedDataType)reader.ReadObject();
            Payload = reader.ReadBytes();
        }
    }

    /// <summary>
    /// Has no parameterless constructor, so the reader must create it without one.
    /// </summary>
    public class Pair : ICompactSerializable
    {
        public long Left, Right;

        public Pair(long left, long right)
        {
            Left = left;
            Right = right;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Left);
            writer.Write(Right);
        }

        public void Deserialize(CompactReader reader)
        {
            Left = reader.ReadInt64();
            Right = reader.ReadInt64();
        }
    }

    /// <summary>
    /// PairV2 derives from Pair, so Pair's Serialize and Deserialize fill it when the binder
    /// substitutes it.
    /// </summary>
    public class PairV2 : Pair
    {
        public PairV2() : base(0, 0)
        {
        }
    }

    public class RenamingBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Maps only Pair's full name to PairV2; every other name returns null.
            return typeName == typeof(Pair).FullName ? typeof(PairV2) : null;
        }
    }

    public class CompactBinaryFormatterTests
    {
        [Fact]
        public void NestedObjectsArraysAndNullsRoundTrip()
        {
            var stamp = new DateTime(2023, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            // leaf is reachable both as Child and as Siblings[0], and it carries a Pair in its
            // object-typed Tag.
            var leaf = new Node("leaf") { Weight = -1, Tag = new Pair(1, 2) };
            // A null Name and a null array element check that nulls survive the round trip.
            var root = new Node(null)
            {
                Weight = 10,
                Stamp = stamp,
                Child = leaf,
                Siblings = new[] { leaf, null },
                Scores = new[] { 3, 1, 4 },
                Tag = new object[] { "s", 1.5d, 'c', null, Guid.Empty, new Hashtable { [1] = "one" } },
                Labels = new List<string> { "a", null },
                Index = new Dictionary<string, Node> { ["x"] = new Node("x") },
                Kind = DistributedDataType.Queue,
                Payload = new byte[] { 0, 255 },
            };

            var back = (Node)CompactBinaryFormatter.FromByteBuffer(CompactBinaryFormatter.ToByteBuffer(root, null), null);

            Assert.Null(back.Name);
            Assert.Equal(10, back.Weight);
            Assert.Equal(stamp, back.Stamp);
            // The DateTimeKind is kept, not just the ticks.
            Assert.Equal(DateTimeKind.Utc, back.Stamp.Kind);
            Assert.Equal("leaf", back.Child.Name);
            Assert.Equal(2, ((Pair)back.Child.Tag).Right);
            Assert.Null(back.Child.Child);
            Assert.Null(back.Child.Scores);
            Assert.Equal("leaf", back.Siblings[0].Name);
            Assert.Null(back.Siblings[1]);
            Assert.Equal(new[] { 3, 1, 4 }, back.Scores);
            var tag = (object[])back.Tag;
            // tag[..5] compares the first five elements; the Hashtable at index 5 is checked by
            // lookup instead.
            Assert.Equal(new object[] { "s", 1.5d, 'c', null, Guid.Empty }, tag[..5]);
            Assert.Equal("one", ((Hashtable)tag[5])[1]);
            Assert.Equal(new List<string> { "a", null }, back.Labels);
            Assert.Equal("x", back.Index["x"].Name);
            Assert.Equal(DistributedDataType.Queue, back.Kind);
            Assert.Equal(new byte[] { 0, 255 }, back.Payload);
        }

        [Fact]
        public void StreamFormsShareTheLayoutAndUseTheBinder()
        {
            var stream = new MemoryStream();
            // Two objects, the second of them null, go one after another into one stream, which is
            // rewound before they are read back in order.
            CompactBinaryFormatter.Serialize(stream, new Pair(5, 6), "cache");
            CompactBinaryFormatter.Serialize(stream, null, "cache");
            stream.Position = 0;

            Assert.Equal(6, ((Pair)CompactBinaryFormatter.Deserialize(stream)).Right);
            Assert.Null(CompactBinaryFormatter.Deserialize(stream, "cache", null));

            byte[] pairBytes = CompactBinaryFormatter.ToByteBuffer(new Pair(7, 8), null);
            // The bytes name Pair, and the binder maps that name to PairV2, which comes back with
            // Right 8.
            var renamed = Assert.IsType<PairV2>(CompactBinaryFormatter.FromByteBuffer(pairBytes, null, new RenamingBinder()));
            Assert.Equal(8, renamed.Right);
        }

        [Fact]
        public void UnsupportedTypesAreRefused()
        {
            // Uri is not a type the formatter can write.
            Assert.Throws<SerializationException>(() => CompactBinaryFormatter.ToByteBuffer(new Uri("http://x"), null));

            byte[] bytes = CompactBinaryFormatter.ToByteBuffer(new Pair(1, 2), null);
            // One byte is overwritten at an offset computed from the length of Pair's full name;
            // reading the changed buffer must throw SerializationException.
            bytes[1 + 1 + typeof(Pair).FullName.Length - 1] = (byte)'X';
            Assert.Throws<SerializationException>(() => CompactBinaryFormatter.FromByteBuffer(bytes, null));
        }
    }
}
