using System;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// A cache configured on a server: its name and whether it is local or clustered.
    /// </summary>
    [Serializable]
    public class ConfiguredCacheInfo : ICompactSerializable
    {
        public string CacheId { get; set; }
        public CacheTopology Topology { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(CacheId);
            writer.Write((int)Topology);
        }

        public void Deserialize(CompactReader reader)
        {
            CacheId = reader.ReadString();
            Topology = (CacheTopology)reader.ReadInt32();
        }
    }
}
