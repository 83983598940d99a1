/*
 * Holds the recent values of each counter for one node, keyed by counter name. SetStats stores a
 * shortened list of values. ToString takes a snapshot under a lock and renders it as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Alachisoft.NCache.PremiseProvider.Monitor
{
    public class MonitorStatistics
    {
        public Dictionary<string, List<object>> Stats { get; private set; }

        public string NodeLabel { get; set; }

        public MonitorStatistics()
        {
            Stats = new Dictionary<string, List<object>>();
        }
        /// <summary>
        /// An empty counter name is ignored. A null name or null stats throws inside the try, and
        /// the catch swallows it, so nothing is stored.
        /// </summary>
        public void SetStats(string counterName, List<object> stats, int monitorUpdateInterval)
        {
            try
            {
                if (counterName == string.Empty)
                    return;
                if (Stats.ContainsKey(counterName))
                {
                    // Keeps only the first monitorUpdateInterval values. With an interval of 1,
                    // the list [5, 7, 9] is stored as [5].
                    Stats[counterName] = stats.Take(monitorUpdateInterval).ToList<object>();
                }
                else
                {
                    Stats.Add(counterName, stats.Take(monitorUpdateInterval).ToList<object>());
                }
                // These four counters keep the full list, replacing the shortened copy just
                // stored. What is stored is the caller's own list instance.
                if(counterName=="cluster-health" || counterName=="cache-size-usage" || counterName=="c-process-stats" || counterName == "api-logging")
                {
                    Stats[counterName] = stats;
                }
            }
            catch (Exception)
            {
            }
        }

        public override string ToString()
        {
            StringBuilder stats = new StringBuilder();
            Dictionary<string, List<object>> localStats = null;
            // Copies the dictionary under a lock on Stats and then iterates the copy; the value
            // lists themselves are still shared.
            lock (Stats)
            {
                localStats = new Dictionary<string, List<object>>(Stats);
            }
            foreach (var stat in localStats)
            {
                // Each counter becomes one line of the form
                // CounterName:<name>CounterValue<v1>,<v2>, with null values written as empty.
                stats.Append("CounterName:" + stat.Key);
                stats.Append("CounterValue");
                for (int index = 0; index < stat.Value.Count; index++)
                {
                    stats.Append(stat.Value[index]?.ToString() + ",");
                }

                stats.AppendLine();
            }
            return stats.ToString();
        }
    }
}
