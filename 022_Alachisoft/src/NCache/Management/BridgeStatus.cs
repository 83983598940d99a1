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

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Status);
        }

        public void Deserialize(CompactReader reader)
        {
            Status = reader.ReadInt32();
        }
    }
}
