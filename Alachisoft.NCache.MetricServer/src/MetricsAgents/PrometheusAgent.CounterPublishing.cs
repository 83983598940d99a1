using System.Collections.Generic;
using Alachisoft.NCache.MetricServer.DataModel;
using Prometheus;

namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
    public partial class PrometheusAgent
    {
        /// <summary>
        /// Sets the instance's gauge, for the series of these label values, to the sample's value.
        /// Values of instances never initialized (kinds that are not exported) are dropped.
        /// </summary>
        public void PublishCounterData(string instanceName, CounterData counterData, List<string> counterParams)
        {
            lock (_metricsLock)
            {
                if (_metrics.TryGetValue(instanceName, out Collector metrics))
                {
                    (metrics as Gauge).WithLabels(counterParams.ToArray()).Set(counterData.Data);
                }
            }
        }
    }
}
