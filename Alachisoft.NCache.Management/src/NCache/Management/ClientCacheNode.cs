/*
 * Carries one client cache's client id, address and name, plus its client's machine name and
 * process id, in compact form; Deserialize must read the fields in the exact order Serialize
 * writes them.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management
{
    /// <summary>A client cache connected to a cache, by the id of its client.</summary>
    [Serializable]
    public class ClientCacheNode : ICompactSerializable
    {
        public string ClientID { get; set; }
        public string IpAddress { get; set; }
        public string ClientCacheName { get; set; }
        public Runtime.Caching.ClientInfo ClientInfo { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(ClientID);
            writer.Write(IpAddress);
            writer.Write(ClientCacheName);
            // ClientInfo is flattened to two fields, written as null and 0 when there is none.
            writer.Write(ClientInfo?.MachineName);
            writer.Write(ClientInfo?.ProcessID ?? 0);
        }

        public void Deserialize(CompactReader reader)
        {
            ClientID = reader.ReadString();
            IpAddress = reader.ReadString();
            ClientCacheName = reader.ReadString();
            string machineName = reader.ReadString();
            int processId = reader.ReadInt32();
            // A null machine name means no ClientInfo is rebuilt, so one sent with a null machine
            // name also comes back as null.
            if (machineName != null)
                ClientInfo = new Runtime.Caching.ClientInfo { MachineName = machineName, ProcessID = processId };
        }
    }
}
