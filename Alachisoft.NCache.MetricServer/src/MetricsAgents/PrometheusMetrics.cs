/*
 * Names the four Prometheus metric types: histogram, summary, gauge and counter.
 */
namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
    public enum PrometheusMetrics { Histogram, Summary, Gauge, Counter }
}
