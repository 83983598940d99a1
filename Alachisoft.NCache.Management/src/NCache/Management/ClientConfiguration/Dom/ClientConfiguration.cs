/*
 * Is the root of a client node's configuration: its connection settings plus its caches, held both
 * as an array bound to the file's cache sections and as a map by name.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.ClientConfiguration.Dom
{
    /// <summary>A client node's settings (<c>client.ncconf</c>): how it connects, and per cache (by lower-case name) the servers it uses.</summary>
    [Serializable]
    [ConfigurationRoot("client-configuration")]
    public class ClientConfiguration : ICompactSerializable
    {
        [ConfigurationSection("ncache-server")]
        public NodeConfiguration NodeConfiguration { get; set; }
        /// <summary>
        /// No configuration attribute binds this map, so reading the file leaves it null. The
        /// compact form still carries it alongside the array, and both are sent as they stand, with
        /// nothing syncing them.
        /// </summary>
        public Dictionary<string, CacheConfiguration> CacheConfigurationsMap { get; set; }

        [ConfigurationSection("cache")]
        public CacheConfiguration[] CacheConfigurations { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(NodeConfiguration);
            writer.WriteObject(CacheConfigurationsMap);
            writer.WriteObject(CacheConfigurations);
        }

        public void Deserialize(CompactReader reader)
        {
            NodeConfiguration = reader.ReadObjectAs<NodeConfiguration>();
            CacheConfigurationsMap = reader.ReadObjectAs<Dictionary<string, CacheConfiguration>>();
            CacheConfigurations = reader.ReadObjectAs<CacheConfiguration[]>();
        }
    }
}
