using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.SocketServer.HealthCheck;

namespace Alachisoft.NCache.SocketServer.Http.Endpoints
{
  /// <summary>
  /// GET /health - diagnostic.
  ///
  /// Answers 200 with the full report while the node is Ready, and 503 - still with the full
  /// report, so the body always explains itself - while it is not.
  ///
  /// Kubernetes probes should use <see cref="ReadinessEndpoint"/>.
  /// </summary>
  public sealed class HealthCheckEndpoint : IServiceHttpEndpoint
  {
    public const string RoutePath = "/health";

    private readonly HealthMonitor _monitor;
    private readonly bool _requireCacheHost;

    public HealthCheckEndpoint(HealthMonitor monitor, bool requireCacheHost)
    {
      _monitor = monitor;
      _requireCacheHost = requireCacheHost;
    }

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
      HealthCheckReport report = _monitor.GetSnapshot();

      string reason;
      bool ready = NodeVerdict.IsReady(_monitor, report, _requireCacheHost, out reason);

      HttpStatusCode status = ready ? HttpStatusCode.OK : HttpStatusCode.ServiceUnavailable;
      // When the report already carries an error, it is served unchanged as the explanation.
      if (ready || report.Error != null)
        return ServiceHttpResponse.Json(status, report.ToJson());

      // Ready was refused although the report carries no error, so the verdict's reason is reported.
      HealthCheckReport unready = new HealthCheckReport
      {
        Healthy = false,
        ObservedUtc = report.ObservedUtc,
        ProbeMs = report.ProbeMs,
        IntervalMs = report.IntervalMs,
        Error = reason,
        CacheHosts = report.CacheHosts,
      };
      return ServiceHttpResponse.Json(status, unready.ToJson());
    }
  }
}
