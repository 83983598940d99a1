using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Snapshots one publisher instance sends in a single publish call, oldest first.
    /// </summary>
    [Serializable]
    public class CounterDataCollection
    {
        public List<IntervalCounterDataCollection> Values { get; set; } = new List<IntervalCounterDataCollection>();

        public Publisher Category { get; set; }

        public string InstanceName { get; set; }

        public bool FromReplica { get; set; }
    }
}
