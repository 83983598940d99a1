using System;
using System.Collections;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.Caching.Util
{
    /// <summary>An item's tags, named tags and query attributes as the protobuf records carry them.</summary>
    public static class ProtobufHelper
    {
        /// <summary>From "type" and "tags-list" (the tags' names).</summary>
        public static TagInfo GetTagInfoObj(Hashtable tagInfo)
        {
            TagInfo protobuf = new TagInfo { type = tagInfo["type"] as string };
            foreach (object tag in (IEnumerable)tagInfo["tags-list"])
                protobuf.tags.Add(tag.ToString());
            return protobuf;
        }

        /// <summary>Each attribute with its value as text.</summary>
        public static QueryInfo GetQueryInfoObj(Hashtable queryInfo)
        {
            QueryInfo protobuf = new QueryInfo();
            foreach (DictionaryEntry attribute in queryInfo)
            {
                protobuf.attributes.Add(attribute.Key.ToString());
                protobuf.values.Add(Convert.ToString(attribute.Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            return protobuf;
        }

        /// <summary>From "named-tags-list" (name to value) and "named-tags-types-list" (name to the value's type); types are .NET ones for a .NET client.</summary>
        public static NamedTagInfo GetNamedTagInfoObj(Hashtable namedTagInfo, bool isDotNetClient)
        {
            NamedTagInfo protobuf = new NamedTagInfo();
            Hashtable types = (Hashtable)namedTagInfo["named-tags-types-list"];
            foreach (DictionaryEntry tag in (Hashtable)namedTagInfo["named-tags-list"])
            {
                protobuf.names.Add(tag.Key.ToString());
                protobuf.types.Add(((Type)types[tag.Key]).FullName);
                protobuf.vals.Add(Convert.ToString(tag.Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            return protobuf;
        }
    }
}
