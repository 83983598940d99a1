/*
 * Chooses Prometheus label names for a counter from its publisher category, and a few counter
 * names override the category. It also maps counter types to a Prometheus metric kind. The agent
 * calls PopulateLabels when creating each gauge, and the label lists come from a LabelsManager
 * created per instance.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.DataModel;
using Alachisoft.NCache.MetricServer.Sessions;

namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
    public class PrometheusCountersManager
    {
        ILogger _logger;

        LabelsManager _labelMananger;

        

        public PrometheusCountersManager(ILogger logger)
        {
            _logger = logger;
            _labelMananger = new LabelsManager();
        }
           
        /// <summary>
        /// Starts from the category's default labels, then adjusts them by exact counter name. For
        /// example, "ncache_configured_servers_count" under Cache gets the cache labels plus
        /// "configured_servers_list". The CPU, memory and network usage counters use node labels
        /// whatever category was passed, and any other name keeps the category labels.
        /// </summary>
        public List<string> PopulateLabels(string counterName, Publisher Category)
        {
            var labels = DefaultCountersLabels(Category);
            switch (counterName)
            {
                case "ncache_configured_servers_count":
                    labels.Add("configured_servers_list");
                    return labels;

                case "ncache_cpu_usage":
                    // This replaces the category labels outright; the list computed on entry is
                    // discarded.
                    labels = DefaultCountersLabels(Publisher.Node);
                    return labels;

                case "ncache_memory_usage":
                    labels = DefaultCountersLabels(Publisher.Node);
                    return labels;

                case "ncache_network_usage":
                    labels = DefaultCountersLabels(Publisher.Node);
                    return labels;

                default:
                    return labels;
            }
        }

        /// <summary>
        /// Bridge source and destination share the cache label set, Node uses the system labels,
        /// and an unlisted category yields null.
        /// </summary>
        public List<string> DefaultCountersLabels(Publisher Category)
        {
            switch (Category)
            {
                case Publisher.Cache:
                case Publisher.BridgeSource:
                case Publisher.BridgeDestination:
                    return _labelMananger.CacheMetricLabels;
                   
                case Publisher.Bridge:
                    return _labelMananger.BridgeMetricLabels;
                   
                case Publisher.BridgedCache:
                    return _labelMananger.BridgedCacheMetricLabels;
                   
                case Publisher.Client:
                    return _labelMananger.ClientMetricLabels;
                   
                case Publisher.Node:
                    return _labelMananger.SystemMetricsLabels;
                    
                default:
                    return null;
            }
        }


        /// <summary>
        /// TYPE OF COUNTER
        /// Number = 0
        /// RateOfCounter = 2   
        /// IntervalDataRate = 3
        /// Average= 1
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public PrometheusMetrics GetPrometheusCountertype(CounterType type)
        {
            // Every listed type sets Gauge, and any other value keeps the initial Gauge, so the
            // result is always Gauge.
            PrometheusMetrics metricstype = PrometheusMetrics.Gauge;
            switch (type)
            {
                case CounterType.Number:

                case CounterType.RateOfCounter:

                case CounterType.IntervalDataRate:

                case CounterType.Average:
                    
                    metricstype = PrometheusMetrics.Gauge;
                    break;
            }

            return metricstype;
        }
    }
}
