/*
 * Keeps one monitor per bridge link name in a process-wide registry, creating each on its first
 * request. Each monitor holds, per key, a pair of operation count and last operation seen:
 * NodeActivity bumps the count and replaces the operation, and GetActivityCount reads the count
 * back. Each dictionary is locked on itself, so concurrent callers don't corrupt it.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>
    /// Counts, per bridge link, the operations seen for each key and keeps the last one, for
    /// detail logging.
    /// </summary>
    public class BridgeActivityMonitor
    {
        /// <summary>
        /// Shared by all callers; names compare ordinally and case-sensitively, so "A" and "a" get
        /// separate monitors.
        /// </summary>
        private static readonly Dictionary<string, BridgeActivityMonitor> _monitors = new Dictionary<string, BridgeActivityMonitor>();
        private readonly Dictionary<string, KeyValuePair<int, object>> _activity = new Dictionary<string, KeyValuePair<int, object>>();

        public static BridgeActivityMonitor GetBridgeMonitor(string name)
        {
            lock (_monitors)
            {
                BridgeActivityMonitor monitor;
                if (!_monitors.TryGetValue(name, out monitor))
                {
                    monitor = new BridgeActivityMonitor();
                    _monitors.Add(name, monitor);
                }
                return monitor;
            }
        }

        public void NodeActivity(string key, object operation)
        {
            lock (_activity)
            {
                KeyValuePair<int, object> seen;
                // On a new key TryGetValue leaves seen as (0, null), so the first activity stores
                // count 1.
                _activity.TryGetValue(key, out seen);
                _activity[key] = new KeyValuePair<int, object>(seen.Key + 1, operation);
            }
        }

        /// <summary>How many operations were seen for the key.</summary>
        public int GetActivityCount(string key)
        {
            lock (_activity)
            {
                KeyValuePair<int, object> seen;
                return _activity.TryGetValue(key, out seen) ? seen.Key : 0;
            }
        }
    }
}
