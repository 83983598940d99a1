/*
 * Carries one client process's sent and received byte counts with one server, along with the
 * client address and process id, through the compact serializer.
 */
using System;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Traffic of one client process with one cache server.
    /// </summary>
    [Serializable]
    public class ClientProcessStats : ICompactSerializable
    {
        public Address Address { get; set; }
        public string ProcessID { get; set; }
        public string ServerIPAddress { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }

        public void Serialize(CompactWriter writer)
        {
            // Deserialize reads the fields in exactly this order. Changing one side alone misreads
            // every field after the change.
            writer.WriteObject(Address);
            writer.Write(ProcessID);
            writer.Write(ServerIPAddress);
            // The byte counts travel as 64-bit values and are read back with ReadInt64.
            writer.Write(BytesSent);
            writer.Write(BytesReceived);
        }

        public void Deserialize(CompactReader reader)
        {
            Address = (Address)reader.ReadObject();
            ProcessID = reader.ReadString();
            ServerIPAddress = reader.ReadString();
            BytesSent = reader.ReadInt64();
            BytesReceived = reader.ReadInt64();
        }
    }
}
