/*
 * Data-model record for counter metadata, keyed by a short id and linked to a publisher version
 * and to its recorded data points. ToString shows the id and the name.
 */
using Alachisoft.NCache.Common.Monitoring;
using System.Collections.Generic;

// ReSharper disable CheckNamespace

namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    public class Counter : CounterMetadata
    {
        public short Id { get; set; }

        public int PublisherVersionId { get; set; }

        public virtual PublisherVersion PublisherVersion { get; set; }

        public virtual List<CounterData> Data { get; set; }

        public override string ToString()
        {
            return string.Format("Id: {0} Name: {1}", Id, Name);
        }
    }
}
