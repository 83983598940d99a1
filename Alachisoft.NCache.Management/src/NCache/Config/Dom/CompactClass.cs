using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A class registered for compact serialization in a cache's configuration, with its type id.</summary>
    [Serializable]
    public class CompactClass
    {
        [ConfigurationAttribute("id")]
        public string ID { get; set; }

        [ConfigurationAttribute("handle")]
        public string Name { get; set; }

        [ConfigurationAttribute("assembly")]
        public string Assembly { get; set; }

        /// <summary>"net" or "java".</summary>
        [ConfigurationAttribute("type")]
        public string Type { get; set; }

        [ConfigurationAttribute("generic")]
        public bool IsGeneric { get; set; }

        /// <summary>The number of type arguments of a generic class; empty for another.</summary>
        [ConfigurationAttribute("no-of-args")]
        public string NumberOfArgs { get; set; }

        /// <summary>The fields the generic type provider does not serialize.</summary>
        [ConfigurationSection("non-compact-field")]
        public Attrib[] NonCompactFields { get; set; }

        /// <summary>The handlers of the generic class's type arguments.</summary>
        public List<GenericArgumentType> GenericArgumentTypeList { get; set; }
    }
}
