/*
 * Carries a set of JSON values to be added to a distributed set, with a byte choosing the add
 * mode. After the base fields it writes that byte and then the set through the custom hash set
 * helper. Deserialize reads both back in the same order.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{
    public class HashSetAddOperation : HashSetOperationBase
    {
        public HashSetAddOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Set, lockId, lockTimeout)
        {
        }

        public IHashSet<ExtendedJsonValueBase> Collection { get; set; }

        public override HashSetOperationType HashSetOperationBaseType
        {
            get { return HashSetOperationType.Add; }
        }

        /// <summary>
        /// AddRangeForceful is another name for Insert (1), so only the values 1 and 2 are named on
        /// the wire.
        /// </summary>
        public enum OpType : byte
        {
            Insert = 1,
            Add,
            AddRangeForceful = Insert,
        }
        public OpType OperationType { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            // The set is the last field in the stream and must be read after the operation byte.
            Collection = SerializationUtility.DeserializeCustomHashSet<ExtendedJsonValueBase>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            SerializationUtility.SerializedCustomHashSet<ExtendedJsonValueBase>(Collection, writer);
        }
    }
}
