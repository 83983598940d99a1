/*
 * One metric-collection session: which publisher kind and version produced it, from which node IP,
 * when it was created, and the counter samples recorded under it.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics;

namespace Alachisoft.NCache.MetricServer.DataModel
{
    public class MetricsDBSession
    {
        public int Id { set; get; }

        public int MetaId { set; get; }

        public string SessionId { set; get; }

        public DateTime CreationTime { set; get; }

        public int PublisherVersionId { set; get; }

        public string NodeIP { set; get; }

        public MetricPublisher MetricPublisher { set; get; }

        public virtual PublisherVersion PublisherVersion { get; set; }

        public virtual List<CounterData> CountersData { get; set; }
    }
}
