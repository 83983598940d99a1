/*
 * Adds a list of JSON values to a distributed list at a position chosen by an operation byte
 * rather than an index. The byte is written after the base fields, followed by the list through
 * the clustered list helpers.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    public class ListAddWithoutIndexOperation : ListOperationBase
    {
        public ListAddWithoutIndexOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {

        }

        public ClusteredList<ExtendedJsonValueBase> Collection { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.AddWithoutIndex; }
        }

        /// <summary>
        /// Three wire values carry seven names: AddRangeAtEnd and Add equal AddRange (1),
        /// AddAtStart equals InsertAtHead (2), and AddAtEnd equals InsertAtTail (3). Code that
        /// switches on the value sees only these three.
        /// </summary>
        public enum OpType : byte
        {
            AddRange = 1,
            InsertAtHead,
            InsertAtTail,
            AddRangeAtEnd = AddRange,
            AddAtStart = InsertAtHead,
            AddAtEnd = InsertAtTail,
            Add = AddRange,
        }
        public OpType OperationType { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            // The list is last in the stream and is read only after the operation byte.
            Collection = SerializationUtility.DeserializeClusteredList<ExtendedJsonValueBase>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            SerializationUtility.SerializeClusteredList(Collection, writer);
        }
    }
}
