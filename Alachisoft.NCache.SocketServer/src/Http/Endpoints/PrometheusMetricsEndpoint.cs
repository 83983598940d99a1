using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.MetricServer.MetricsAgents;

namespace Alachisoft.NCache.SocketServer.Http.Endpoints
{
  /// <summary>
  /// GET /metrics - node metrics in the Prometheus text exposition format.
  ///
  /// Thin adapter over <see cref="PrometheusExporter"/>: it builds the exposition, the endpoint
  /// only frames it as HTTP.
  /// </summary>
  public sealed class PrometheusMetricsEndpoint : IServiceHttpEndpoint
  {
    public const string RoutePath = "/metrics";

    public string Path
    {
      get { return RoutePath; }
    }
    public IEnumerable<string> Methods
    {
      get { return new string[] { "GET" }; }
    }

    public ServiceHttpResponse Handle(ServiceHttpRequest request)
    {
      // Exposition-format content type, not the JSON default.
      return new ServiceHttpResponse((int)HttpStatusCode.OK,
                                     PrometheusExporter.ContentType,
                                     PrometheusExporter.Export());
    }
  }
}
