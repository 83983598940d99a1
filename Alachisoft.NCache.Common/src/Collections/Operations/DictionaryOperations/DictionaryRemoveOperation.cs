/*
 * Carries a dictionary remove request. After the base fields it writes the kind byte, the key
 * list, and then the single key and its value. All three are always written, so the stream keeps
 * one layout whichever kind is sent. Deserialize reads them back in that same order.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations
{
    /// <summary>
    /// Removes keys from a dictionary, or one key only while it holds the given value.
    /// </summary>
    public class DictionaryRemoveOperation : DictionaryOperationBase
    {
        public DictionaryRemoveOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Dictionary, lockId, lockTimeout)
        {
        }

        public enum OpType : byte
        {
            Remove = 1,
            RemovePair,
            /// <summary>
            /// MultipleKeys and RemoveKeys are other names for Remove and share the byte 1.
            /// </summary>
            MultipleKeys = Remove,
            RemoveKeys = Remove,
        }
        public OpType OperationType { get; set; }

        public ClusteredList<string> Collection { get; set; }

        /// <summary>
        /// This pair is written for every kind of remove. If it is never set, it is the default
        /// pair: a null key and a null value.
        /// </summary>
        public KeyValuePair<string, ExtendedJsonValueBase> KeyValue { get; set; }

        public override DictionaryOperationType DictionaryOperationBaseType
        {
            get { return DictionaryOperationType.Remove; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            Collection = SerializationUtility.DeserializeClusteredList<string>(reader);
            // The key is read before the value, matching Serialize. A new pair is built because
            // KeyValuePair has no setters.
            KeyValue = new KeyValuePair<string, ExtendedJsonValueBase>(reader.ReadString(), (ExtendedJsonValueBase)reader.ReadObject());
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            SerializationUtility.SerializeClusteredList(Collection, writer);
            writer.Write(KeyValue.Key);
            writer.WriteObject(KeyValue.Value);
        }
    }
}
