using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.Management
{
    /// <summary>
    /// A client machine connected to a node: its address and the client processes connected from
    /// it. Mac stays empty: the client protocol carries no MAC address.
    /// </summary>
    [Serializable]
    public class ClientLicense : ICompactSerializable
    {
        public string IpAddress { get; set; }
        public int Licenses { get; set; }
        public string Mac { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IpAddress);
            writer.Write(Licenses);
            writer.Write(Mac);
        }

        public void Deserialize(CompactReader reader)
        {
            IpAddress = reader.ReadString();
            Licenses = reader.ReadInt32();
            Mac = reader.ReadString();
        }
    }
}
