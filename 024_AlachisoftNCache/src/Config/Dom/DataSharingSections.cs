using System;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The query indexes of a cache: the classes whose attributes are indexed.</summary>
    public class QueryIndex
    {
        public Class[] Classes { get; set; }
    }

    /// <summary>An attribute of a shared (portable) type, with its place in the attribute order.</summary>
    public class PortableAttribute
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Order { get; set; }
    }

    /// <summary>The union of the attributes of a shared type's classes.</summary>
    public class AttributeListUnion
    {
        public PortableAttribute[] PortableAttributes { get; set; }
    }

    /// <summary>One class (.NET or Java) of a shared type, with its attributes.</summary>
    public class PortableClass
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Assembly { get; set; }
        /// <summary>"net" or "java".</summary>
        public string Type { get; set; }
        public List<PortableAttribute> PortableAttributeList { get; set; } = new List<PortableAttribute>();

        public PortableAttribute[] PortableAttributes
        {
            get { return PortableAttributeList?.ToArray(); }
            set { PortableAttributeList = value == null ? null : new List<PortableAttribute>(value); }
        }
    }
}
