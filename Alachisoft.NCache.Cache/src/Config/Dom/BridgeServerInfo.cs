/*
 * Carries one bridge node's name and priority through compact serialization, where Deserialize
 * must read the fields in the order Serialize writes them.
 */
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Cache.Config.Dom
{
    /// <summary>A server of a cache on the bridge, tried in order of priority.</summary>
    public class BridgeServerInfo : ICompactSerializable
    {
        [ConfigurationAttribute("name")]
        public string ServerName { get; set; }
        /// <summary>
        /// BridgeConfig.Load sets this to the node's position among the server elements, so the
        /// first is 0.
        /// </summary>
        public int Priority { get; set; }

        public void Deserialize(CompactReader reader)
        {
            // Name first, then priority, matching Serialize.
            ServerName = reader.ReadObject() as string;
            Priority = reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(ServerName);
            writer.Write(Priority);
        }
    }
}
