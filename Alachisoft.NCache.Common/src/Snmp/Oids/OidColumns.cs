using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Snmp.Oids
{
    /// <summary>
    /// Numbers the columns of a table entry: 1 is the index, then the labels, then the counters.
    /// </summary>
    internal static class OidColumns
    {
        internal static IDictionary<string, string> Map(string entry, string[] metaInfo, string[] counters)
        {
            var map = new Dictionary<string, string>();
            int column = 2;
            foreach (string name in metaInfo)
                map[name] = entry + "." + column++;
            foreach (string name in counters)
                map[name] = entry + "." + column++;
            return map;
        }
    }
}
