/*
 * Exposes counters as Prometheus gauges over an HTTP scrape endpoint. Initialize must run first:
 * it reads the port from service configuration and creates the label helper that
 * InitalizeCounterInstance relies on. Start opens the endpoint. Counter instances are then
 * registered as gauges keyed by instance name and later removed by DiposeCounterInstance, both
 * under one lock. Dispose stops the endpoint.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.MetricServer.DataModel;
using Prometheus;

namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
    public partial class PrometheusAgent : IMetricsAgent
    {
        /// <summary>
        /// Null until Start runs.
        /// </summary>
        private Prometheus.MetricServer server = null;

        public string hostName { get; set; }

        public int port { get; set; }

        /// <summary>
        /// Maps an instance name to the gauge created for it; it is read and written only inside
        /// _metricsLock.
        /// </summary>
        private IDictionary<string, Collector> _metrics = new Dictionary<string, Collector>();

        /// <summary>
        /// The field is static, so every instance of this class shares the logger from the most
        /// recent Initialize.
        /// </summary>
        private static ILogger _logger = null;

        private object _metricsLock = new object();

        private PrometheusCountersManager _counterManager = null;

        #region[IMetricsAgent Abstract Members Implementation]

        public void Initialize(ILogger logger)
        {
            port = ServiceConfiguration.MetricServerPort;
            _logger = logger;
            _counterManager = new PrometheusCountersManager(logger);
        }

        public void Start()
        {
            try
            {
                // Errors are logged and not rethrown; if the constructor throws, server stays null
                // and Dispose skips Stop.
                server = new Prometheus.MetricServer(port);
                server.Start();
                _logger.Info("Metric Server", "Prometheus agent has been started at port: " + port);
            }
            catch(Exception ex)
            {
                _logger.Error("Metric Server", "Unable to start Prometheus agent " + ex.ToString());
            }
        }

        public void InitalizeCounterInstance(string instanceName, string counterName, CounterMetadata counterMetaData)
        {
            lock (_metricsLock)
            {
                Collector metrics;
                // Each of the four numeric counter types becomes a gauge, and any other type
                // registers nothing. The gauge's label names come from the counter name and
                // category; for example, a Number counter in the Cache category gets the cache
                // label set.
                switch (counterMetaData.Type)
                {
                    case CounterType.Number:
                    case CounterType.Average:
                    case CounterType.RateOfCounter:
                    case CounterType.IntervalDataRate:
                        metrics = Metrics.CreateGauge(counterName, counterMetaData.Description, new GaugeConfiguration() { LabelNames = _counterManager.PopulateLabels(counterName, counterMetaData.Category).ToArray() });
                        break;
                    default:
                        return;
                }
               

                // The first registration for an instance name is kept. A repeat call still calls
                // CreateGauge but leaves the stored entry unchanged.
                if (!_metrics.ContainsKey(instanceName))
                {
                    _metrics.Add(instanceName, metrics);
                }
            }
        }

        public void DiposeCounterInstance(string instanceName, List<string> counterParams = null)
        {
            lock (_metricsLock)
            {
                if (_metrics.TryGetValue(instanceName, out Collector metrics))
                {
                    // When label values are given, only the gauge series with those values is
                    // removed. Either way the instance name is dropped from the map.
                    if (counterParams != null)
                    {
                        (metrics as Gauge).RemoveLabelled(counterParams.ToArray());
                    }
                    _metrics.Remove(instanceName);
                }
            }
        }

        #region[IDispose Abstract Implementation]

        public void Dispose()
        {
            // The null-conditional call means disposing before Start, or after the server failed
            // to construct, does not touch the endpoint.
            server?.Stop();
            server = null;
            _logger.Info("Metric Server", "Prometheus agent has been stopped successfully");
        }
        #endregion


        #endregion
    }
}
