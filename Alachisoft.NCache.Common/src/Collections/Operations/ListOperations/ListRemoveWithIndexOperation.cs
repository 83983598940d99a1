/*
 * Removes items from a distributed list by position, using an operation byte and two 32-bit
 * arguments. Both arguments are written after the byte for every operation code.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    public class ListRemoveWithIndexOperation : ListOperationBase
    {
        public ListRemoveWithIndexOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {
        }

        public int Arg1 { get; set; }
        public int Arg2 { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.RemoveWithIndex; }
        }

        /// <summary>
        /// Resize equals Trim (1), RemoveWithReturnValue equals RemoveRange (2), and AddRange and
        /// RemoveSingle equal RemoveAt (3). After a round trip only the three values remain, so the
        /// alias used at the call site is lost.
        /// </summary>
        public enum OpType : byte
        {
            Trim=1,
            RemoveRange,
            RemoveAt,
            Resize = Trim,
            AddRange = RemoveAt,
            RemoveSingle = RemoveAt,
            RemoveWithReturnValue = RemoveRange,
        }
        public OpType OperationType { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            Arg1 = reader.ReadInt32();
            // Arg1 and Arg2 are read in the order they were written, and both are read for every
            // operation byte.
            Arg2 = reader.ReadInt32();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            writer.Write(Arg1);
            writer.Write(Arg2);
        }
    }
}
