using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The query indexes of a cache: the classes whose attributes are indexed.</summary>
    [Serializable]
    public class QueryIndex
    {
        [ConfigurationSection("class")]
        public Class[] Classes { get; set; }

        [ConfigurationSection("lucene")]
        public LuceneIndex LuceneConfig { get; set; }
    }

    /// <summary>The cache's full-text (Lucene) index: on or off, and the folder it is kept in.</summary>
    [Serializable]
    public class LuceneIndex
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        [ConfigurationAttribute("index-path")]
        public string IndexPath { get; set; }
    }

    /// <summary>An attribute of a shared (portable) type, with its place in the attribute order.</summary>
    public class PortableAttribute
    {
        [ConfigurationAttribute("name")]
        public string Name { get; set; }
        [ConfigurationAttribute("type")]
        public string Type { get; set; }
        [ConfigurationAttribute("order")]
        public string Order { get; set; }
    }

    /// <summary>The union of the attributes of a shared type's classes.</summary>
    public class AttributeListUnion
    {
        [ConfigurationSection("attribute")]
        public PortableAttribute[] PortableAttributes { get; set; }
    }

    /// <summary>One class (.NET or Java) of a shared type, with its attributes.</summary>
    public class PortableClass
    {
        [ConfigurationAttribute("id")]
        public string ID { get; set; }
        [ConfigurationAttribute("name")]
        public string Name { get; set; }
        [ConfigurationAttribute("assembly")]
        public string Assembly { get; set; }
        /// <summary>"net" or "java".</summary>
        [ConfigurationAttribute("type")]
        public string Type { get; set; }
        public List<PortableAttribute> PortableAttributeList { get; set; } = new List<PortableAttribute>();

        [ConfigurationSection("attribute")]
        public PortableAttribute[] PortableAttributes
        {
            get { return PortableAttributeList?.ToArray(); }
            set { PortableAttributeList = value == null ? null : new List<PortableAttribute>(value); }
        }
    }
}
