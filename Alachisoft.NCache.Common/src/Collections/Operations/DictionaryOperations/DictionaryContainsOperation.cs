/*
 * Carries a dictionary contains request. After the base fields it writes the operation kind as one
 * byte, then the key, then the value object. Deserialize reads them back in that same order. The
 * value is written for both kinds, so the stream has one layout whether only a key is tested or a
 * key with its value.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations
{
    /// <summary>
    /// Tests a dictionary for a key, or for a key holding the given value.
    /// </summary>
    public class DictionaryContainsOperation : DictionaryOperationBase
    {
        public DictionaryContainsOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Dictionary, lockId, lockTimeout)
        {
        }

        public enum OpType : byte
        {
            Key = 1,
            Pair,
            /// <summary>
            /// ContainsKey is another name for Key, so it is written as the same byte, 1.
            /// </summary>
            ContainsKey = Key
        }
        public OpType OperationType { get; set; }

        public string Key { get; set; }

        public ExtendedJsonValueBase Value { get; set; }

        public override DictionaryOperationType DictionaryOperationBaseType
        {
            get { return DictionaryOperationType.Contains; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The byte is cast back to OpType without any check. A byte other than 1 or 2 yields
            // an unnamed enum value.
            OperationType = (OpType)reader.ReadByte();
            Key = reader.ReadString();
            Value = (ExtendedJsonValueBase)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            writer.Write(Key);
            writer.WriteObject(Value);
        }
    }
}
