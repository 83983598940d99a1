/*
 * Packs one client call for a replica as three fields: who made the call, the call itself as
 * serialized bytes, and the kind of call. Serialize and Deserialize handle the fields in the same
 * order: ClientID, then the call bytes, then the kind. A change to one must be made to the other.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.LuceneCachingModule.ReplicationEngine
{
    /// <summary>
    /// A client's call as sent to a replica: the client, the call's serialized RPCCallInfo and what kind of
    /// call it is.
    /// </summary>
    public class LuceneReplicateOperation : ICompactSerializable
    {
        /// <summary>
        /// Leaves every property unset, for Deserialize to fill in.
        /// </summary>
        public LuceneReplicateOperation() { }

        public LuceneReplicateOperation(string clientID, byte[] callInfo, OperationType operationType)
        {
            ClientID = clientID;
            RPCConstructorCallInfo = callInfo;
            OperationType = operationType;
        }

        public string ClientID { get; set; }
        /// <summary>
        /// Holds whatever call bytes the constructor received, for any OperationType, not only
        /// object creation.
        /// </summary>
        public byte[] RPCConstructorCallInfo { get; set; }
        public OperationType OperationType { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(ClientID);
            // Sent through WriteObject as a whole object, which is why Deserialize casts
            // ReadObject back to byte[].
            writer.WriteObject(RPCConstructorCallInfo);
            // Written as one byte because the enum's underlying type is byte.
            writer.Write((byte)OperationType);
        }

        public void Deserialize(CompactReader reader)
        {
            ClientID = reader.ReadString();
            RPCConstructorCallInfo = (byte[])reader.ReadObject();
            // A cast to an enum does not check the value, so an unknown byte becomes an unnamed
            // OperationType rather than an error.
            OperationType = (OperationType)reader.ReadByte();
        }
    }
}
