using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// All counters one publisher instance registers, in the order their ids are assigned.
    /// </summary>
    [Serializable]
    public class CounterMetadataCollection
    {
        public List<CounterMetadata> Counters { get; set; } = new List<CounterMetadata>();

        public Publisher Category { get; set; }

        public string InstanceName { get; set; }

        public bool FromReplica { get; set; }

        public string Version { get; set; }
    }
}
