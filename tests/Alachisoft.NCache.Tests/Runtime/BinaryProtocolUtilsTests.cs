/*
 * Round-trips values through BinaryProtocolUtils. Each write advances a span over a fixed buffer,
 * and the number of bytes written is taken from how much the span shrank. Reads over that prefix
 * must return the same values in the same order and use it up exactly. The tests cover tagged
 * objects, null versus empty strings and byte arrays, SQL and Oracle parameter values, and the
 * refusal of a value whose boxed type differs from its tag.
 */
using System;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.Dependencies;
using Xunit;

namespace Alachisoft.NCache.Tests.Runtime
{
    public class BinaryProtocolUtilsTests
    {
        [Fact]
        public void ValuesOfSeveralTypesReadBackEqual()
        {
            // Pairs each value with the tag it is written under; null is written under the String
            // tag.
            var values = new (object Value, BinaryProtocolDataType Type)[]
            {
                (42, BinaryProtocolDataType.Int),
                (-7L, BinaryProtocolDataType.Long),
                ((short)3, BinaryProtocolDataType.Short),
                (2.5d, BinaryProtocolDataType.Double),
                (12.34m, BinaryProtocolDataType.Decimal),
                ("héllo", BinaryProtocolDataType.String),
                (new DateTime(2024, 5, 6, 7, 8, 9), BinaryProtocolDataType.DateTime),
                (true, BinaryProtocolDataType.Bool),
                ('z', BinaryProtocolDataType.Char),
                (ulong.MaxValue, BinaryProtocolDataType.ULong),
                (null, BinaryProtocolDataType.String),
            };
            // 512 bytes leaves room for every write below, and each write advances span past what
            // it wrote.
            byte[] bytes = new byte[512];
            Span<byte> span = bytes;
            foreach (var v in values)
                BinaryProtocolUtils.WriteObject(ref span, v.Value, v.Type);
            BinaryProtocolUtils.WriteString(ref span, null);
            BinaryProtocolUtils.WriteString(ref span, "");
            BinaryProtocolUtils.Write(ref span, (byte[])null);
            BinaryProtocolUtils.Write(ref span, new byte[] { 1, 2, 3 });
            // The span shrinks with each write, so bytes.Length minus what is left is the count
            // written.
            int written = bytes.Length - span.Length;

            Span<byte> read = bytes.AsSpan(0, written);
            foreach (var v in values)
            {
                // ReadObject must return the value and report the tag it was written with.
                Assert.Equal(v.Value, BinaryProtocolUtils.ReadObject(ref read, out BinaryProtocolDataType type));
                Assert.Equal(v.Type, type);
            }
            // Null and empty are kept apart, for strings and for byte arrays.
            Assert.Null(BinaryProtocolUtils.ReadString(ref read));
            Assert.Equal("", BinaryProtocolUtils.ReadString(ref read));
            Assert.Null(BinaryProtocolUtils.ReadBytes(ref read));
            Assert.Equal(new byte[] { 1, 2, 3 }, BinaryProtocolUtils.ReadBytes(ref read));
            // Zero remaining bytes shows the reads consumed exactly what was written.
            Assert.Equal(0, read.Length);
        }

        [Fact]
        public void SqlAndOracleValuesReadBackInTheirTypesLayout()
        {
            Guid id = Guid.NewGuid();
            byte[] bytes = new byte[256];
            Span<byte> span = bytes;
            // The string "5" written as Int reads back as the integer 5.
            BinaryProtocolUtils.WriteSqlValue(ref span, "5", CmdParamsType.Int);
            BinaryProtocolUtils.WriteSqlValue(ref span, id, CmdParamsType.UniqueIdentifier);
            BinaryProtocolUtils.WriteSqlValue(ref span, null, CmdParamsType.VarChar);
            BinaryProtocolUtils.WriteOracleValue(ref span, new byte[] { 9 }, OracleCmdParamsType.Blob);
            BinaryProtocolUtils.WriteOracleValue(ref span, "x", OracleCmdParamsType.XmlType);
            BinaryProtocolUtils.WriteOracleValue(ref span, 1.5f, OracleCmdParamsType.Single);

            Span<byte> read = bytes.AsSpan(0, bytes.Length - span.Length);
            Assert.Equal(5, BinaryProtocolUtils.ReadSqlValue(ref read, CmdParamsType.Int));
            Assert.Equal(id, BinaryProtocolUtils.ReadSqlValue(ref read, CmdParamsType.UniqueIdentifier));
            Assert.Null(BinaryProtocolUtils.ReadSqlValue(ref read, CmdParamsType.VarChar));
            Assert.Equal(new byte[] { 9 }, BinaryProtocolUtils.ReadOracleValue(ref read, OracleCmdParamsType.Blob));
            Assert.Null(BinaryProtocolUtils.ReadOracleValue(ref read, OracleCmdParamsType.XmlType));
            Assert.Equal(1.5f, BinaryProtocolUtils.ReadOracleValue(ref read, OracleCmdParamsType.Single));
            Assert.Equal(0, read.Length);
        }

        [Fact]
        public void ObjectOfAnotherBoxedTypeThanItsTagIsRefused()
        {
            byte[] bytes = new byte[16];
            Assert.Throws<InvalidCastException>(() =>
            {
                // A Span local cannot be captured by a lambda, so it is created inside the lambda.
                Span<byte> span = bytes;
                // The boxed int does not match the Long tag, so the write throws
                // InvalidCastException.
                BinaryProtocolUtils.WriteObject(ref span, 1, BinaryProtocolDataType.Long);
            });
        }
    }
}
