/*
 * Writes dependencies of each kind that DependencyTypesHelper handles into a byte buffer and reads
 * them back. The checks cover that each dependency keeps its concrete type, its position and its
 * fields. RoundTrip sizes the buffer with GetDependencySize, then writes and reads through spans
 * passed by ref. Both calls must leave their span empty, so a size that differs from the bytes
 * actually written or read fails the test. PollingDependency is a user-defined
 * ExtensibleDependency that carries its own compact serialization, so the helper must recreate a
 * type it does not know in advance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Xunit;

namespace Alachisoft.NCache.Tests.Runtime
{
    public class PollingDependency : ExtensibleDependency, ICompactSerializable
    {
        public string Table;
        public int Interval;

        /// <summary>
        /// A change is reported only for a negative Interval: 30 reads as unchanged, -1 as changed.
        /// </summary>
        public override bool HasChanged => Interval < 0;
        public override bool Initialize() => true;

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Table);
            writer.Write(Interval);
        }

        /// <summary>
        /// Fields are read in exactly the order and with the types that Serialize writes them.
        /// Swapping the two reads would treat the string bytes as the int.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            Table = reader.ReadString();
            Interval = reader.ReadInt32();
        }
    }

    public class DependencyTypesHelperTests
    {
        private static CacheDependency RoundTrip(CacheDependency dependency)
        {
            // The helper computes the buffer length itself, so a mismatch between size and writer
            // shows up as leftover bytes in the Length check below.
            byte[] bytes = new byte[DependencyTypesHelper.GetDependencySize(dependency)];
            Span<byte> span = bytes;
            DependencyTypesHelper.SerializeDependency(ref span, dependency);
            Assert.Equal(0, span.Length);

            Span<byte> read = bytes;
            // The read uses a fresh span over the same array because the write consumed the first
            // one.
            CacheDependency back = DependencyTypesHelper.DeserializeDependency(ref read);
            Assert.Equal(0, read.Length);
            return back;
        }

        [Fact]
        public void AggregateOfEveryKindReadsBack()
        {
            // The parameters set the optional fields (Precision, SourceColumn, SourceVersion) as
            // well as Value, so each field is shown to survive on its own.
            var sql = new SqlCacheDependency("Server=db", "SELECT id FROM t WHERE id = @id", SqlCommandType.Text,
                new Dictionary<string, SqlCmdParams>
                {
                    ["@id"] = new SqlCmdParams { Type = CmdParamsType.Int, Value = 7, Direction = SqlParamDirection.Input, Precision = 3, SourceColumn = "id" },
                    ["@name"] = new SqlCmdParams { Type = CmdParamsType.NVarChar, Value = "ann", SourceVersion = SqlDataRowVersion.Current },
                });
            var oracle = new OracleCacheDependency("Data Source=ora", "proc", OracleCommandType.StoredProcedure,
                new Dictionary<string, OracleCmdParams> { [":p"] = new OracleCmdParams { Type = OracleCmdParamsType.Varchar2, Value = "v" } });
            var aggregate = new AggregateCacheDependency();
            // The children are added in a fixed order because the asserts read them back by index.
            // The serialized form must therefore keep the aggregate's order.
            aggregate.Add(
                new KeyDependency(new[] { "k1", "k2" }, new DateTime(2021, 1, 1), KeyDependencyType.RemoveOnly),
                new FileDependency(new[] { "/tmp/a.txt" }, new DateTime(2022, 2, 2)),
                sql,
                oracle,
                DBDependencyFactory.CreateOleDbCacheDependency("conn", "pk:1"),
                new CustomDependency("prov", new Dictionary<string, string> { ["a"] = "1" }),
                new PollingDependency { Table = "orders", Interval = 30 });

            var back = Assert.IsType<AggregateCacheDependency>(RoundTrip(aggregate));

            Assert.Equal(7, back.Dependencies.Count);
            var key = Assert.IsType<KeyDependency>(back.Dependencies[0]);
            Assert.Equal(new[] { "k1", "k2" }, key.CacheKeys);
            // The start time comes back as a tick count, so the assert compares against Ticks
            // rather than the DateTime.
            Assert.Equal(new DateTime(2021, 1, 1).Ticks, key.StartAfterTicks);
            Assert.Equal(KeyDependencyType.RemoveOnly, key.KeyDependencyType);
            Assert.Equal(new[] { "/tmp/a.txt" }, Assert.IsType<FileDependency>(back.Dependencies[1]).FileNames);

            var sqlBack = Assert.IsType<SqlCacheDependency>(back.Dependencies[2]);
            Assert.Equal("SELECT id FROM t WHERE id = @id", sqlBack.CommandText);
            // The dependency's own SqlCommandType.Text is exposed after reading as
            // System.Data.CommandType.Text.
            Assert.Equal(CommandType.Text, sqlBack.CommandType);
            // Value is typed object, so 7 compares equal only if it comes back as a boxed int and
            // not as another numeric type.
            Assert.Equal(7, sqlBack.CommandParams["@id"].Value);
            Assert.Equal((byte)3, sqlBack.CommandParams["@id"].Precision);
            Assert.Equal("id", sqlBack.CommandParams["@id"].SourceColumn);
            Assert.Equal("ann", sqlBack.CommandParams["@name"].Value);
            Assert.Equal(SqlDataRowVersion.Current, sqlBack.CommandParams["@name"].SourceVersion);

            var oracleBack = Assert.IsType<OracleCacheDependency>(back.Dependencies[3]);
            Assert.Equal(CommandType.StoredProcedure, oracleBack.CommandType);
            Assert.Equal("v", oracleBack.CommandParams[":p"].Value);

            var db = Assert.IsType<DBCacheDependency>(back.Dependencies[4]);
            Assert.Equal(DBDependencyType.OleDb, db.Type);
            Assert.Equal("pk:1", db.PrimaryKey);
            Assert.Equal("1", Assert.IsType<CustomDependency>(back.Dependencies[5]).Parameters["a"]);

            // Getting a PollingDependency back, with both fields set, proves that the helper
            // recorded the custom type and called its Deserialize.
            var polling = Assert.IsType<PollingDependency>(back.Dependencies[6]);
            Assert.Equal("orders", polling.Table);
            Assert.Equal(30, polling.Interval);
        }

        [Fact]
        public void UnknownTypeByteIsRefused()
        {
            // The buffer does not start with a dependency kind the reader recognises. It must
            // throw NotSupportedException rather than return an object.
            byte[] bytes = { 200, 0, 0, 0, 0 };
            Assert.Throws<NotSupportedException>(() =>
            {
                Span<byte> span = bytes;
                DependencyTypesHelper.DeserializeDependency(ref span);
            });
        }
    }
}
