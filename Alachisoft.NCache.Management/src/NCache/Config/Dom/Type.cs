using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A shared (portable) type of a cache's data-sharing configuration, with its type id.</summary>
    public class Type
    {
        [ConfigurationAttribute("id")]
        public string ID { get; set; }

        [ConfigurationAttribute("handle")]
        public string Name { get; set; }

        [ConfigurationAttribute("portable")]
        public bool Portable { get; set; }

        /// <summary>The union of the attributes of its classes.</summary>
        [ConfigurationSection("attribute-list")]
        public AttributeListUnion AttributeList { get; set; }

        /// <summary>Its .NET and Java classes.</summary>
        public List<PortableClass> PortableClassList { get; set; } = new List<PortableClass>();

        [ConfigurationSection("class")]
        public PortableClass[] PortableClasses
        {
            get { return PortableClassList?.ToArray(); }
            set { PortableClassList = value == null ? null : new List<PortableClass>(value); }
        }
    }
}
