using System.Collections.Concurrent;
using Alachisoft.NCache.Common.Caching;

namespace Alachisoft.NCache.Common.Collections
{
    /// <summary>The count and size counters of a cache's data types, read by counter name ("List Count", "Dictionary Size", …).</summary>
    public class DataTypeCounters
    {
        private readonly ConcurrentDictionary<string, long> _values = new ConcurrentDictionary<string, long>();

        public static string GetCounterName(EntryType type, string suffix)
        {
            return type + suffix;
        }

        public void SetCounterValue(string counterName, long value)
        {
            _values[counterName] = value;
        }

        public long GetCounterValue(string counterName)
        {
            return _values.TryGetValue(counterName, out long value) ? value : 0;
        }
    }
}
