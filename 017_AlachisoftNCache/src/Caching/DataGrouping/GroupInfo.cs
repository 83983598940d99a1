using System;

namespace Alachisoft.NCache.Caching.DataGrouping
{
    /// <summary>The group and subgroup an item belongs to, with the kind of item it is.</summary>
    [Serializable]
    public class GroupInfo
    {
        public GroupInfo(string group, string subGroup, string type)
        {
            Group = group;
            SubGroup = subGroup;
            Type = type;
        }

        public string Group { get; }

        public string SubGroup { get; }

        public string Type { get; }
    }
}
