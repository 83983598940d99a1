using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    /// <summary>A node's TLS settings, as its <c>tls.ncconf</c> holds them.</summary>
    [Serializable]
    public class TLSInfo : ICompactSerializable
    {
        public bool Enable { get; set; }

        public bool IsMutualTls { get; set; }

        public string LeafCertPath { get; set; }

        public string Password { get; set; }

        /// <summary><c>tls12</c>, <c>tls13</c> or <c>auto</c>.</summary>
        public string ProtocolVersion { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Enable);
            writer.Write(IsMutualTls);
            writer.Write(LeafCertPath);
            writer.Write(Password);
            writer.Write(ProtocolVersion);
        }

        public void Deserialize(CompactReader reader)
        {
            Enable = reader.ReadBoolean();
            IsMutualTls = reader.ReadBoolean();
            LeafCertPath = reader.ReadString();
            Password = reader.ReadString();
            ProtocolVersion = reader.ReadString();
        }
    }
}
