/*
 * Places one JSON value at an index in a distributed list, with a byte choosing between adding and
 * updating. The stream order is the byte, then the index, then the item, which differs from the
 * order of the property declarations.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{

    public class ListInsertWithIndexOperation : ListOperationBase
    {
        public ListInsertWithIndexOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {
        }

        /// <summary>
        /// Insert is another name for Add (1), and Update is 2.
        /// </summary>
        public enum OpType : byte
        {
            Add = 1,
            Update,
            Insert = Add,
        }
        public OpType OperationType { get; set; }

        public ExtendedJsonValueBase Item { get; set; }
        public int Index { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.InsertWithIndex; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            // Index comes before Item on the wire; only this read sequence has to match Serialize,
            // not the property order in the class.
            Index = reader.ReadInt32();
            Item = (ExtendedJsonValueBase)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            writer.Write(Index);
            writer.WriteObject(Item);
        }
    }
}
