/*
 * Serializes the metrics in the prometheus-net default registry as Prometheus text, alongside the
 * route and content type to serve them with.
 */
using System.IO;
using System.Threading;

using Prometheus;

namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
  public static class PrometheusExporter
  {
    public const string RoutePath = "/metrics";
    public static string ContentType { get { return Prometheus.PrometheusConstants.ExporterContentTypeValue.ToString(); } }

    public static byte[] Export()
    {
        using MemoryStream s = new MemoryStream();
        // Blocks on the async export so the stream is fully written before ToArray copies its
        // bytes.
        Prometheus.Metrics.DefaultRegistry.CollectAndExportAsTextAsync(s, CancellationToken.None).GetAwaiter().GetResult();
        return s.ToArray();
    }
  }
}
