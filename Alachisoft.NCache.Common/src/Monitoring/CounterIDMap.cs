using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Gives each counter name a short id in the order the counters are added, so a publisher and
    /// the metric server that both add the same list agree on the ids.
    /// </summary>
    public class CounterIDMap
    {
        /// <summary>Returned for a name the map does not hold.</summary>
        public const short UnknownId = -10;

        private readonly Dictionary<string, short> _ids = new Dictionary<string, short>();
        private readonly Dictionary<short, string> _names = new Dictionary<short, string>();

        /// <summary>
        /// Names already present keep their id; new names get the next free one.
        /// </summary>
        public void AssignAndAddCounters(IEnumerable<CounterMetadata> counters)
        {
            lock (_ids)
            {
                foreach (CounterMetadata counter in counters)
                {
                    if (counter == null || counter.Name == null || _ids.ContainsKey(counter.Name))
                        continue;
                    short id = (short)_ids.Count;
                    _ids.Add(counter.Name, id);
                    _names.Add(id, counter.Name);
                }
            }
        }

        public short GetCounerID(string name)
        {
            lock (_ids)
            {
                return name != null && _ids.TryGetValue(name, out short id) ? id : UnknownId;
            }
        }

        /// <summary>Null for an id the map does not hold.</summary>
        public string GetCounterName(short id)
        {
            lock (_ids)
            {
                return _names.TryGetValue(id, out string name) ? name : null;
            }
        }

        public void Clear()
        {
            lock (_ids)
            {
                _ids.Clear();
                _names.Clear();
            }
        }
    }
}
