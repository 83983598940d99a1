using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management
{
    /// <summary>A bridge's state on a node, by its status code (0 unregistered, 1 registered, 3 stopped, 5 running, 7 unavailable).</summary>
    [Serializable]
    public class BridgeStatus : ICompactSerializable
    {
        public int Status { get; set; }

        /// <summary>The licence registration of the node.</summary>
        public Management.ServerLicenseInfo LicenseInfo { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Status);
            writer.WriteObject(LicenseInfo);
        }

        public void Deserialize(CompactReader reader)
        {
            Status = reader.ReadInt32();
            LicenseInfo = reader.ReadObject() as Management.ServerLicenseInfo;
        }
    }
}
