/*
 * Fills a {0} slot in query text with one parameter name per key, so three keys give
 * "@tag0,@tag1,@tag2", which also come back through paramNames.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.PersistenceProviders
{
    internal class QueryFormatter
    {
        public static string GetFormattedInClauseQuery(string query, ICollection<string> keys, out string[] paramNames)
        {
            paramNames = keys.Select((s, i) => "@tag" + i).ToArray();
            string formattedKeys = string.Join(",", paramNames);
            return string.Format(query, formattedKeys);
        }
    }
}
