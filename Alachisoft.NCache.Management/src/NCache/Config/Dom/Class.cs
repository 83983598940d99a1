using System;
using System.Collections;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>An attribute (field) of a class: of a query index, or a field a generic type provider does not serialize.</summary>
    [Serializable]
    public class Attrib
    {
        [ConfigurationAttribute("id")]
        public string ID { get; set; }
        [ConfigurationAttribute("name")]
        public string Name { get; set; }
        [ConfigurationAttribute("type")]
        public string Type { get; set; }
    }

    /// <summary>A class of a cache's query indexes, with the attributes it indexes.</summary>
    [Serializable]
    public class Class
    {
        [ConfigurationAttribute("id")]
        public string ID { get; set; }
        [ConfigurationAttribute("name")]
        public string Name { get; set; }
        [ConfigurationSection("attrib")]
        public Attrib[] Attributes { get; set; }

        /// <summary><see cref="Attributes"/> by name.</summary>
        public Hashtable AttributesTable
        {
            get
            {
                Hashtable table = new Hashtable();
                foreach (Attrib attrib in Attributes ?? new Attrib[0])
                    table[attrib.Name] = attrib;
                return table;
            }
        }
    }
}
