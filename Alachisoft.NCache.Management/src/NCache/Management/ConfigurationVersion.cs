using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management
{
    /// <summary>Which version of a cache's configuration a node holds: its id, its config version and its deployment version.</summary>
    [Serializable]
    public class ConfigurationVersion : ICompactSerializable
    {
        public string ConfigID { get; set; }
        public double ConfigVersion { get; set; }
        public double DeploymentVersion { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(ConfigID);
            writer.Write(ConfigVersion);
            writer.Write(DeploymentVersion);
        }

        public void Deserialize(CompactReader reader)
        {
            ConfigID = reader.ReadString();
            ConfigVersion = reader.ReadDouble();
            DeploymentVersion = reader.ReadDouble();
        }
    }
}
