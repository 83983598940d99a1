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

        public void Serialize(CompactWriter writer)
        {
            writer.Write(ClientID);
        }

        public void Deserialize(CompactReader reader)
        {
            ClientID = reader.ReadString();
        }
    }
}
