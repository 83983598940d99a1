using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// One snapshot of counter values, keyed by the ids of the publisher's CounterIDMap.
    /// </summary>
    [Serializable]
    public class IntervalCounterDataCollection
    {
        public IDictionary<short, double> Values { get; set; } = new Dictionary<short, double>();

        public DateTime Timestamp { get; set; }

        public bool FromReplica { get; set; }

        public Publisher PublisherType { get; set; }

        public string InstanceName { get; set; }
    }
}
