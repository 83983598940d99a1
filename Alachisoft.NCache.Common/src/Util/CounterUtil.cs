using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>
    /// Which cache counters a replica keeps too: those of the data it holds and of the writes it
    /// takes over from its main node.
    /// </summary>
    public static class CounterUtil
    {
        private static readonly string[] s_replicaCounters =
        {
            "Count", "Cache Size", "Additions/sec", "Updates/sec", "Deletes/sec", "Expirations/sec", "Evictions/sec"
        };

        public static bool IsReplicaCounter(string counterName)
        {
            return System.Array.IndexOf(s_replicaCounters, counterName) >= 0;
        }

        public static List<string> GetReplicaCounters()
        {
            return new List<string>(s_replicaCounters);
        }
    }
}
