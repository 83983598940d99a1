/*
 * Carries a batch of string keys with JSON values to be added to a distributed dictionary, tagged
 * with a byte that selects the add mode. Serialization appends the operation byte and then the
 * dictionary after the base fields. Deserialization reads them in that same order.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations
{
    public class DictionaryAddOperation : DictionaryOperationBase
    {
        public DictionaryAddOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Dictionary, lockId, lockTimeout)
        {
        }

        public HashVector<String, ExtendedJsonValueBase> Collection { get; set; }

        public override DictionaryOperationType DictionaryOperationBaseType
        {
            get { return DictionaryOperationType.Add; }
        }

        /// <summary>
        /// Only two wire values exist: Update and AddForceful are other names for Insert (1), and
        /// AddIfAbsent is another name for Add (2).
        /// </summary>
        public enum OpType : byte
        {
            Insert = 1,
            Add,
            Update = Insert,
            AddForceful = Insert,
            AddIfAbsent = Add,
        }
        public OpType OperationType { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            // The helper's result is cast to HashVector, so this assignment succeeds only if the
            // helper returns that concrete type or null.
            Collection = (HashVector<String, ExtendedJsonValueBase>)SerializationUtility.DeserializeDictionary<string, ExtendedJsonValueBase>(reader, null);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            SerializationUtility.SerializeDictionary<String, ExtendedJsonValueBase>(Collection, writer);
        }
    }
}
