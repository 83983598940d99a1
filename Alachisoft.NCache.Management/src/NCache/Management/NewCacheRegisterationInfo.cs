/*
 * Carries a cache's configuration after its servers change, together with the names of the nodes
 * that must register it again, across the management connection by compact serialization.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management
{
    /// <summary>A cache's configuration after a change of its servers, with the servers that must register it again.</summary>
    public class NewCacheRegisterationInfo : ICompactSerializable
    {
        public Config.NewDom.CacheServerConfig UpdatedCacheConfig { get; set; }

        public List<string> AffectedNodes { get; set; } = new List<string>();

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(UpdatedCacheConfig);
            // The list is sent as a string array and rebuilt as a new List on read; ToArray needs
            // AffectedNodes to be non-null, which the initializer provides.
            writer.WriteObject(AffectedNodes.ToArray());
        }

        public void Deserialize(CompactReader reader)
        {
            UpdatedCacheConfig = (Config.NewDom.CacheServerConfig)reader.ReadObject();
            AffectedNodes = new List<string>((string[])reader.ReadObject());
        }
    }
}
