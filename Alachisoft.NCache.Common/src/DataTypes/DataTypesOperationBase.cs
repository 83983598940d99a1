using System;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataTypes
{
    /// <summary>
    /// Common part of every data structure request: the structure's name and kind, and the lock it
    /// is made under. Subclasses write their own fields after these.
    /// </summary>
    public abstract class DataTypesOperationBase : ICompactSerializable
    {
        protected DataTypesOperationBase(string name, DistributedDataType type, string lockId, TimeSpan lockTimeout)
        {
            Name = name;
            Type = type;
            LockId = lockId;
            LockTimeout = lockTimeout;
        }

        public string Name { get; set; }
        public DistributedDataType Type { get; set; }
        public string LockId { get; set; }
        public TimeSpan LockTimeout { get; set; }

        private WriteThruOptions _writeThruOptions;

        /// <summary>How the change reaches the data source; no write-through unless set.</summary>
        public WriteThruOptions WriteThruOptions
        {
            get { return _writeThruOptions ??= new WriteThruOptions(); }
            set { _writeThruOptions = value; }
        }

        public virtual void Deserialize(CompactReader reader)
        {
            Name = reader.ReadString();
            Type = (DistributedDataType)reader.ReadByte();
            LockId = reader.ReadString();
            LockTimeout = reader.ReadTimeSpan();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.Write(Name);
            writer.Write((byte)Type);
            writer.Write(LockId);
            writer.Write(LockTimeout);
        }
    }
}
