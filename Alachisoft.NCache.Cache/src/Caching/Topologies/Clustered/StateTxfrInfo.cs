using System.IO;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>What a chunk of a bucket transfer holds.</summary>
    public enum DataType
    {
        CacheItems,
        LoggedOperations,
        HAshvector,
        OPERATION,
        KEYLIST,
        CLIENTLIST,
        INDEX
    }

    /// <summary>
    /// One chunk of a bucket's state, sent by the member that holds the bucket to the one that
    /// takes it over: the items (or logged operations) keyed by item key, whether the bucket is
    /// done, and the bytes the chunk carries.
    /// </summary>
    public class StateTxfrInfo : ICompactSerializable
    {
        public HashVector data;
        public bool transferCompleted;
        private long _dataSize;
        private DataType _dataType;
        private Stream _stream;

        public StateTxfrInfo()
        {
        }

        public StateTxfrInfo(bool transferCompleted)
        {
            this.transferCompleted = transferCompleted;
        }

        public StateTxfrInfo(HashVector data, bool transferCompleted, long dataSize, Stream st, DataType dataType)
        {
            this.data = data;
            this.transferCompleted = transferCompleted;
            _dataSize = dataSize;
            _stream = st;
            _dataType = dataType;
        }

        public long DataSize
        {
            get { return _dataSize; }
        }

        public DataType DataType
        {
            get { return _dataType; }
        }

        /// <summary>The caching module's index the logged operations of this transfer belong to.</summary>
        public string IndexName { get; set; }

        /// <summary>The sender's buffer; it stays on the sender.</summary>
        public Stream SerlizationStream
        {
            get { return _stream; }
        }

        public virtual void Deserialize(CompactReader reader)
        {
            data = reader.ReadObject() as HashVector;
            transferCompleted = reader.ReadBoolean();
            _dataSize = reader.ReadInt64();
            _dataType = (DataType)reader.ReadInt32();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(data);
            writer.Write(transferCompleted);
            writer.Write(_dataSize);
            writer.Write((int)_dataType);
        }
    }
}
