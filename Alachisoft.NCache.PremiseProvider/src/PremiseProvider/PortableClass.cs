using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Config.Dom;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// Describes a portable class sent to the UI. The lowercase property names keep the JSON keys
    /// as they are.
    /// </summary>
    public struct PortableClassObject
    {
        public string classname { get; set; }
        public string version { get; set; }
        public string classtype { get; set; }
        public List<PortableAttribute> portableAttributes { get; set; }   
    }

    /// <summary>
    /// Groups portable classes that share fields. The class map is keyed by name.
    /// </summary>
    public class PortableGroup
    {
        /// <summary>
        /// Name of the group in question
        /// </summary>
        public string name { get; private set; }

        /// <summary>
        /// Common fields defined within the group
        /// </summary>
        public HashSet<string> commonattributes { get; private set; }

        /// <summary>
        /// A collection of portable classes and their respective fields in this group
        /// </summary>
        public Dictionary<string, PortableClassModel> portableclass { get; private set; }

        /// <summary>
        /// The collections start out empty, so callers can add to them without checking for null.
        /// </summary>
        public PortableGroup(string name)
        {
            this.name = name;
            this.commonattributes = new HashSet<string>();
            this.portableclass = new Dictionary<string, PortableClassModel>();
        }
    }

    /// <summary>
    /// Holds one portable class name and the set of its field names. The set drops duplicate
    /// fields.
    /// </summary>
    public class PortableClassModel
    {
        /// <summary>
        /// Name of the portable class
        /// </summary>
        public string name { get; private set; }

        /// <summary>
        /// Fields defined in this portable class
        /// </summary>
        public HashSet<string> attributes { get; private set; } 

        public PortableClassModel(string name)
        {
            this.name = name;
            this.attributes = new HashSet<string>();
        }
    }
}
