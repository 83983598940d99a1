/*
 * Pairs a queued bridge operation with the full name of the cache it came from, so both can be
 * stored as one compact-serialized cache value and restored later.
 */
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Bridging.Queues
{
    /// <summary>What the queue stores in its cache per key: the operation and the cache it came from.</summary>
    internal class BridgeOperationData : ICompactSerializable
    {
        private BridgeOperation _operation;
        private string _srcCacheCompleteName;

        /// <summary>
        /// Leaves both fields null until Deserialize fills them.
        /// </summary>
        public BridgeOperationData()
        {
        }

        public BridgeOperationData(BridgeOperation operation, string srcCacheCompleteName)
        {
            _operation = operation;
            _srcCacheCompleteName = srcCacheCompleteName;
        }

        public BridgeOperation Operation { get { return _operation; } }
        public string SrcCacheCompleteName { get { return _srcCacheCompleteName; } }

        public void Serialize(CompactWriter writer)
        {
            // Deserialize reads the fields in this same order, so the two methods must change
            // together.
            writer.WriteObject(_operation);
            writer.Write(_srcCacheCompleteName);
        }

        public void Deserialize(CompactReader reader)
        {
            _operation = (BridgeOperation)reader.ReadObject();
            _srcCacheCompleteName = reader.ReadString();
        }
    }
}
