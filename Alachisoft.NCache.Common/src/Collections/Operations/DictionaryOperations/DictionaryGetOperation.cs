/*
 * Carries a dictionary get request. After the base fields it holds only the requested keys as a
 * clustered list. SerializationUtility writes and reads that list, in the same position on both
 * sides.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations
{
    /// <summary>
    /// Reads the values of the given keys from a dictionary.
    /// </summary>
    public class DictionaryGetOperation : DictionaryOperationBase
    {
        public DictionaryGetOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Dictionary, lockId, lockTimeout)
        {
        }

        /// <summary>
        /// The keys whose values are asked for. The list goes to the stream right after the base
        /// fields.
        /// </summary>
        public ClusteredList<string> Collection { get; set; }

        public override DictionaryOperationType DictionaryOperationBaseType
        {
            get { return DictionaryOperationType.Get; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // This read must come after base.Deserialize, mirroring Serialize. The list's bytes
            // start exactly where the base fields end.
            Collection = SerializationUtility.DeserializeClusteredList<string>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            SerializationUtility.SerializeClusteredList(Collection, writer);
        }
    }
}
