/*
 * One recorded counter sample: its value and timestamp, the short id of its counter, and the key
 * of the metric session it belongs to, with navigation to both.
 */
using System;

// ReSharper disable CheckNamespace
namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    public class CounterData
    {
        public int Id { get; set; }

        public short CounterId { set; get; }

        public double Data { set; get; }

        public DateTime Timestamp { set; get; }

        public virtual Counter CounterMetadata { get; set; }
        
        public int MetricId { set; get; }

        public virtual MetricsDBSession Metric { get; set; }
    }
}
