using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Extensibility
{
    /// <summary>Class for modules information</summary>
    [Serializable]
    public class ModuleInfo : ICompactSerializable
    {
        /// <summary>
        /// Module version for example 5.0.0.0 etc.
        /// </summary>
        public string Version { get; set; }
        
        /// <summary>
        /// Name of the module
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Module information
        /// </summary>
        /// <param name="name">Module name</param>
        /// <param name="version">Module version</param>
        public ModuleInfo(string name, string version)
        {
            this.Name = name;
            this.Version = version;
        }


        #region ICompactSerializable Members

        /// <summary>
        /// Deserialize ModuleInfo from CompactReader instance
        /// </summary>
        /// <param name="reader">CompactReader instance for input</param>
        public void Deserialize(CompactReader reader)
        {
            this.Name = reader.ReadString();
            this.Version = reader.ReadString();
        }


        /// <summary>
        /// Serialize ModuleInfo from CompactWriter instance
        /// </summary>
        /// <param name="writer">CompactWriter instance for output</param>
        public void Serialize(CompactWriter writer)
        {
            writer.Write(Name);
            writer.Write(Version);
        }

        public ModuleInfo DeepClone()
        {
            return new ModuleInfo(this.Name, this.Version);
        }
        #endregion
    }
}
