/*
 * Tree node model that Newtonsoft.Json serializes under lower-case keys, with nested children and
 * a FancyData payload. Nodes are sorted and compared by title.
 */
using Alachisoft.NCache.Config.Dom;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class FancyTreeObject : IComparable
    {
        public FancyTreeObject()
        { }
        public String title { get; set; }

        [JsonProperty("children")]
        public List<FancyTreeObject> Children { get; set; } = new List<FancyTreeObject>();

        [JsonProperty("selected")]
        public Boolean Selected { get; set; }

        [JsonProperty("data")]
        public FancyData Data { get; set; }


        /// <summary>
        /// Uses culture-sensitive, case-sensitive string comparison. A non-FancyTreeObject argument
        /// becomes a null title, and any non-null title compares greater than that null title.
        /// </summary>
        public int CompareTo(object obj)
        {
            return (title).CompareTo((obj as FancyTreeObject)?.title);
        }

        public override bool Equals(object obj)
        {
            FancyTreeObject objectToBeCompared = obj as FancyTreeObject;
            if (objectToBeCompared == null)
                return false;

            // Ignores case, so two titles differing only in case are Equal here even though
            // CompareTo does not return zero for them.
            return objectToBeCompared.title.Equals(title, StringComparison.InvariantCultureIgnoreCase);

        }
    }

    public class FancyData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("isGeneric")]
        public bool isGeneric { get; set; }
    }
}
