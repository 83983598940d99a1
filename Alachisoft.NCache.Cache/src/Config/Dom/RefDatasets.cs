/*
 * Reads the ref-datasets section of a cache's settings into flags, a resync point and an array of
 * reference data type names, and carries the same values across the wire through compact
 * serialization. Load fills every property at once from the element's attributes and its
 * ref-dataset descendants. Serialize and Deserialize must write and read the fields in the same
 * order, with the array length written before the type names so the reader knows how many follow.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary><c>&lt;ref-datasets&gt;</c>: the reference data types and how the client cache reloads and queries them.</summary>
    [Serializable]
    public class RefDatasets : ICompactSerializable
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        /// <summary>The data reload threshold.</summary>
        [ConfigurationAttribute("resync-point")]
        public int ResyncPoint { get; set; }

        [ConfigurationAttribute("fail-query-on-partial-dataset")]
        public bool FailQueryOnPartialDataset { get; set; }

        [ConfigurationAttribute("disable-l2-fallback-on-miss")]
        public bool DisableL2FallbackOnMiss { get; set; }

        [ConfigurationSection("ref-dataset")]
        public RefDataset[] RefDataset { get; set; }

        /// <summary>The section as a cache's settings hold it.</summary>
        public static RefDatasets Load(System.Xml.XmlElement element)
        {
            // element must not be null, since its ref-dataset descendants are searched directly;
            // each becomes a RefDataset holding only its type attribute.
            List<RefDataset> datasets = new List<RefDataset>();
            foreach (System.Xml.XmlElement dataset in element.GetElementsByTagName("ref-dataset"))
                datasets.Add(new RefDataset { TypeName = CacheServerConfig.Attribute(dataset, "type") });
            // Enabled is given true as its fallback, unlike the other two flags, which are given
            // false.
            return new RefDatasets
            {
                Enabled = CacheServerConfig.Flag(element, "enabled", true),
                ResyncPoint = CacheServerConfig.Number(element, "resync-point", 0),
                FailQueryOnPartialDataset = CacheServerConfig.Flag(element, "fail-query-on-partial-dataset", false),
                DisableL2FallbackOnMiss = CacheServerConfig.Flag(element, "disable-l2-fallback-on-miss", false),
                RefDataset = datasets.ToArray()
            };
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Enabled);
            writer.Write(ResyncPoint);
            writer.Write(FailQueryOnPartialDataset);
            writer.Write(DisableL2FallbackOnMiss);
            // -1 stands for a null array, so it can be told apart from an empty one (0);
            // Deserialize checks for it before reading any names.
            writer.Write(RefDataset?.Length ?? -1);
            if (RefDataset != null)
                foreach (RefDataset dataset in RefDataset) writer.Write(dataset.TypeName);
        }

        public void Deserialize(CompactReader reader)
        {
            Enabled = reader.ReadBoolean();
            ResyncPoint = reader.ReadInt32();
            FailQueryOnPartialDataset = reader.ReadBoolean();
            DisableL2FallbackOnMiss = reader.ReadBoolean();
            int count = reader.ReadInt32();
            // On -1 no names follow and RefDataset is left as it was, which is null on a new
            // instance.
            if (count < 0) return;
            RefDataset = new RefDataset[count];
            for (int i = 0; i < count; i++) RefDataset[i] = new RefDataset { TypeName = reader.ReadString() };
        }
    }

    /// <summary>One reference data type, by its full type name.</summary>
    [Serializable]
    public class RefDataset
    {
        [ConfigurationAttribute("type")]
        public string TypeName { get; set; }
    }
}
