using System.Collections.Generic;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A class registered for compact serialization in a cache's configuration, with its type id.</summary>
    public class CompactClass
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Assembly { get; set; }

        /// <summary>"net" or "java".</summary>
        public string Type { get; set; }

        public bool IsGeneric { get; set; }

        /// <summary>The number of type arguments of a generic class; empty for another.</summary>
        public string NumberOfArgs { get; set; }

        /// <summary>The fields the generic type provider does not serialize.</summary>
        public Attrib[] NonCompactFields { get; set; }

        /// <summary>The handlers of the generic class's type arguments.</summary>
        public List<GenericArgumentType> GenericArgumentTypeList { get; set; }
    }
}
