/*
 * Records one client's callback registration for changes to a distributed data type, so it can be
 * stored, compared and moved by the compact serializer. Matching uses only the client and the
 * short callback id, so two records that differ only in filter or data type count as one.
 */
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using DistributedDataType = Alachisoft.NCache.Runtime.Caching.DistributedDataType;

namespace Alachisoft.NCache.Caching
{
    /// <summary>A client's callback of a data type's changes: who registered it, its id, and what the event carries.</summary>
    public class CollectionCallbackInfo : ICompactSerializable
    {
        public CollectionCallbackInfo(string client, short callbackId, DataTypeEventDataFilter dataFilter, DistributedDataType dataType)
        {
            Client = client;
            CallbackId = callbackId;
            DataFilter = dataFilter;
            DataType = dataType;
        }

        public string Client { get; private set; }

        public short CallbackId { get; private set; }

        public DataTypeEventDataFilter DataFilter { get; private set; }

        public DistributedDataType DataType { get; private set; }

        /// <summary>The same client's same callback.</summary>
        public override bool Equals(object obj)
        {
            CollectionCallbackInfo other = obj as CollectionCallbackInfo;
            return other != null && other.Client == Client && other.CallbackId == CallbackId;
        }

        public override int GetHashCode()
        {
            // The short id widens to an int before the XOR, and a null client hashes as an empty
            // string, so records that are equal always hash alike.
            return (Client ?? string.Empty).GetHashCode() ^ CallbackId;
        }

        /// <summary>
        /// Field order and widths here must mirror Deserialize: the client object, the Int16 id,
        /// then the filter and the data type, each as an Int32.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Client);
            writer.Write(CallbackId);
            writer.Write((int)DataFilter);
            writer.Write((int)DataType);
        }

        public void Deserialize(CompactReader reader)
        {
            Client = (string)reader.ReadObject();
            CallbackId = reader.ReadInt16();
            DataFilter = (DataTypeEventDataFilter)reader.ReadInt32();
            DataType = (DistributedDataType)reader.ReadInt32();
        }
    }
}
