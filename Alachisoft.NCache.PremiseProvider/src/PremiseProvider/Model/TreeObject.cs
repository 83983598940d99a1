/*
 * Tree node models serialized by Newtonsoft.Json. A TreeObject carries children, a State of UI
 * flags, and a Data payload whose properties are written under the numeric keys 0 through 5. Nodes
 * sort by text and are equal by text ignoring case.
 */
using Alachisoft.NCache.Config.Dom;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class TreeObject : IComparable
    {
        public List<TreeObject> children { get; set; } = new List<TreeObject>();
        public String text { get; set; }

        public Data data { get; set; }

        public bool icon { get; set; }
        public State state { get; set; }

        public int CompareTo(object obj)
        {
            // Casts directly, so a non-TreeObject argument throws InvalidCastException. Sorting is
            // case-sensitive, unlike Equals.
            var other = (TreeObject)obj;
            return (text).CompareTo(other.text);
        }

        public override bool Equals(object obj)
        {
            TreeObject objectToBeCompared = obj as TreeObject;
            if (objectToBeCompared == null)
                return false;

            return objectToBeCompared.text.Equals(text, StringComparison.InvariantCultureIgnoreCase);

        }
    }

    public class State
    {
        public bool loaded { get; set; }
        public bool opened { get; set; }
        public bool selected { get; set; }
        public bool disabled { get; set; }
    }

    public class Data
    {
        [JsonProperty(PropertyName = "0")] public string Type { get; set; }
        [JsonProperty(PropertyName = "1")] public string data { get; set; }
        [JsonProperty(PropertyName = "2")] public bool isGeneric { get; set; }
        [JsonProperty(PropertyName = "3")] public List<Attrib> AttributeList { get; internal set; }
        [JsonProperty(PropertyName = "4")] public CompactClass CompactClass { get; internal set; }
        /// <summary>
        /// Attributes starts as an empty dictionary, so it is never null on a fresh instance.
        /// </summary>
        [JsonProperty(PropertyName = "5")] public Dictionary<string, object> Attributes { get; internal set; } = new Dictionary<string, object>();
    }

    public class RootTreeObject
    {
        /// <summary>
        /// On the root node, children is a bool flag rather than a list of nodes.
        /// </summary>
        public bool children { get; set; }
        public String text { get; set; }
        public Data data { get; set; }
        public bool icon { get; set; }

    }
}
