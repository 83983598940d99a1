using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Config.NewDom
{
    /// <summary>
    /// One cache's definition, element for element as <c>config.ncconf</c> holds it under
    /// <c>&lt;cache-config&gt;</c>; <see cref="Management.CacheConfigManager"/> reads and writes it.
    /// </summary>
    [Serializable]
    [ConfigurationRoot("cache-config")]
    public class CacheServerConfig : ICompactSerializable
    {
        [ConfigurationAttribute("cache-name")]
        public string Name { get; set; }

        /// <summary>Raised by one each time a changed configuration is applied.</summary>
        [ConfigurationAttribute("config-version")]
        public double ConfigVersion { get; set; }

        /// <summary>The same on every node the cache is registered on.</summary>
        [ConfigurationAttribute("config-id")]
        public string ConfigID { get; set; }

        /// <summary>What the cache is: distributed-cache (a cache-config without a store), distributed-cache-persistence, distributed-lucene, ...</summary>
        [ConfigurationAttribute("store")]
        public string Store { get; set; } = "distributed-cache";

        /// <summary>Another name the cache is shown under; none when not set.</summary>
        [ConfigurationAttribute("alias")]
        public string Alias { get; set; }

        [ConfigurationSection("cache-settings")]
        public CacheServerConfigSetting CacheSettings { get; set; } = new CacheServerConfigSetting();

        [ConfigurationSection("cache-deployment")]
        public CacheDeployment CacheDeployment { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Name);
            writer.Write(ConfigVersion);
            writer.Write(ConfigID);
            writer.Write(Store);
            writer.WriteObject(CacheSettings);
            writer.WriteObject(CacheDeployment);
        }

        public void Deserialize(CompactReader reader)
        {
            Name = reader.ReadString();
            ConfigVersion = reader.ReadDouble();
            ConfigID = reader.ReadString();
            Store = reader.ReadString();
            CacheSettings = (CacheServerConfigSetting)reader.ReadObject();
            CacheDeployment = (CacheDeployment)reader.ReadObject();
        }
    }
}
