using System;
using Alachisoft.NCache.Runtime.BinaryProtocol;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Ties an item to a row of a database table that the cache polls for changes. Body: the
    /// database type, the connection string, then the primary key.
    /// </summary>
    public class DBCacheDependency : CacheDependency
    {
        public DBDependencyType Type { get; internal set; }

        public string ConnectionString { get; internal set; }

        public string PrimaryKey { get; internal set; }

        public override DependencyType DependencyType => DependencyType.DBCacheDependency;

        public override int TotalSize => 4 + StringSize(ConnectionString) + StringSize(PrimaryKey);

        public override void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.Write(ref buffer, (int)Type);
            BinaryProtocolUtils.WriteString(ref buffer, ConnectionString);
            BinaryProtocolUtils.WriteString(ref buffer, PrimaryKey);
        }

        public override void Deserialize(ref Span<byte> buffer)
        {
            Type = (DBDependencyType)BinaryProtocolUtils.ReadInt(ref buffer);
            ConnectionString = BinaryProtocolUtils.ReadString(ref buffer);
            PrimaryKey = BinaryProtocolUtils.ReadString(ref buffer);
        }
    }
}
