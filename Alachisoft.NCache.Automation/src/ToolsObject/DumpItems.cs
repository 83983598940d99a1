using System.Collections.Generic;
using Alachisoft.NCache.Common.Caching;

namespace Alachisoft.NCache.Automation.ToolsObject
{
    /// <summary>A data structure of a data dump: its key, kind and contents (the items of a list, queue, set or counter, or the entries of a dictionary).</summary>
    public class DumpDSItem
    {
        public DumpDSItem()
        {
        }

        public DumpDSItem(string key, EntryType entryType, IList<object> list, IDictionary<string, object> map)
        {
            Key = key;
            EntryType = entryType;
            List = list;
            Map = map;
        }

        public string Key { get; set; }

        public EntryType EntryType { get; set; }

        public IList<object> List { get; set; }

        public IDictionary<string, object> Map { get; set; }
    }

    /// <summary>One line of a dump's dependency file: the key and what it depends on.</summary>
    public class DependencyItem
    {
        public string key { get; set; }

        public Common.Protobuf.Dependency dependency { get; set; }
    }
}
