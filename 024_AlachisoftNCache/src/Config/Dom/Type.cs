using System.Collections.Generic;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A shared (portable) type of a cache's data-sharing configuration, with its type id.</summary>
    public class Type
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public bool Portable { get; set; }

        /// <summary>The union of the attributes of its classes.</summary>
        public AttributeListUnion AttributeList { get; set; }

        /// <summary>Its .NET and Java classes.</summary>
        public List<PortableClass> PortableClassList { get; set; } = new List<PortableClass>();

        public PortableClass[] PortableClasses
        {
            get { return PortableClassList?.ToArray(); }
            set { PortableClassList = value == null ? null : new List<PortableClass>(value); }
        }
    }
}
