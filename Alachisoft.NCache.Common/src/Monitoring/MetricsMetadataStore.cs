using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>Each publishing session's counter ids and names, as its counter metadata assigns them.</summary>
    public static class MetricsMetadataStore
    {
        private static readonly Dictionary<string, CounterIDMap> s_maps = new Dictionary<string, CounterIDMap>();

        public static void Store(string sessionId, CounterMetadataCollection metadata)
        {
            CounterIDMap map = new CounterIDMap();
            map.AssignAndAddCounters(metadata.Counters);
            lock (s_maps) s_maps[sessionId] = map;
        }

        public static void Remove(string sessionId)
        {
            lock (s_maps) s_maps.Remove(sessionId);
        }

        /// <summary>The counter's name, or its id as text when the session's metadata does not name it.</summary>
        public static string GetCounterName(string sessionId, short counterId)
        {
            CounterIDMap map;
            lock (s_maps) s_maps.TryGetValue(sessionId, out map);
            return map?.GetCounterName(counterId) ?? counterId.ToString();
        }
    }
}
