/*
 * Tree node model like TreeObject, but its DataPortableType payload holds a portable type and two
 * PortableAttribute lists, serialized under numeric keys 0 through 5. Equality is by text ignoring
 * case, and no ordering is defined.
 */
using Alachisoft.NCache.Config.Dom;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class TreeObjectPortableType
    {
        public List<TreeObjectPortableType> children { get; set; } = new List<TreeObjectPortableType>();
        public String text { get; set; }
        public DataPortableType data { get; set; }
        public bool icon { get; set; }
        public State state { get; set; }

        public override bool Equals(object obj)
        {
            TreeObjectPortableType objectToBeCompared = obj as TreeObjectPortableType;
            if (objectToBeCompared == null)
                return false;

            // Throws NullReferenceException when the argument's text is null. When this node's own
            // text is null, the result is simply false.
            return objectToBeCompared.text.Equals(text, StringComparison.InvariantCultureIgnoreCase);

        }
    }

    public class DataPortableType
    {
        [JsonProperty(PropertyName = "0")] public string Type { get; set; }
        [JsonProperty(PropertyName = "1")] public string data { get; set; }
        [JsonProperty(PropertyName = "2")] public bool isGeneric { get; set; }
        [JsonProperty(PropertyName = "3")] public Alachisoft.NCache.Config.Dom.Type portableType { get; set; }
        [JsonProperty(PropertyName = "4")] public List<PortableAttribute> attributeListUnion { get; set; }
        [JsonProperty(PropertyName = "5")] public List<PortableAttribute> attributeList { get; set; }
    }
}
