using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataGrouping
{
    /// <summary>The group and subgroup an item belongs to, with the kind of item it is.</summary>
    [Serializable]
    public class GroupInfo : ICompactSerializable
    {
        public GroupInfo()
        {
        }

        public GroupInfo(string group, string subGroup, string type)
        {
            Group = group;
            SubGroup = subGroup;
            Type = type;
        }

        public string Group { get; private set; }

        public string SubGroup { get; private set; }

        public string Type { get; private set; }

        /// <summary>Two items are of the same data group when their group and subgroup match.</summary>
        public override bool Equals(object obj)
        {
            GroupInfo other = obj as GroupInfo;
            return other != null && Group == other.Group && SubGroup == other.SubGroup;
        }

        public override int GetHashCode()
        {
            return (Group ?? string.Empty).GetHashCode() ^ (SubGroup ?? string.Empty).GetHashCode();
        }

        /// <summary>The group info travels to other members with the answers that carry it.</summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Group);
            writer.WriteObject(SubGroup);
            writer.WriteObject(Type);
        }

        public void Deserialize(CompactReader reader)
        {
            Group = reader.ReadObject() as string;
            SubGroup = reader.ReadObject() as string;
            Type = reader.ReadObject() as string;
        }
    }
}
