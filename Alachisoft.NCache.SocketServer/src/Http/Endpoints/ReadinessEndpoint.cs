using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.SocketServer.HealthCheck;

namespace Alachisoft.NCache.SocketServer.Http.Endpoints
{
  /// <summary>
  /// GET /readyz - Kubernetes readiness probe.
  ///
  /// Answers 200 only while the node is healthy enough to take client traffic, so Kubernetes
  /// stops routing to it when it is not - without restarting it.
  ///
  /// The answer comes from the monitor's cached snapshot rather than from a fresh verification
  /// on every request. See <see cref="HealthMonitor"/>.
  /// </summary>
  public sealed class ReadinessEndpoint : IServiceHttpEndpoint
  {
    public const string RoutePath = "/readyz";

    private readonly HealthMonitor _monitor;
    private readonly bool _requireCacheHost;

    public ReadinessEndpoint(HealthMonitor monitor, bool requireCacheHost)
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
      // Same verdict as /health, so the two endpoints never disagree on ready versus not ready.
      bool ready = NodeVerdict.IsReady(_monitor, report, _requireCacheHost, out reason);

      JsonWriter writer = new JsonWriter();
      writer.BeginObject();
      writer.Property("status", ready ? "Ready" : "NotReady");
      // The reason appears only when not ready; a ready answer carries no reason field.
      if (!ready)
        writer.Property("reason", reason);
      writer.Property("observedUtc", HealthCheckReport.FormatUtc(report.ObservedUtc));
      writer.Property("ageMs", report.AgeMs);
      // Counts hosts found in the last run, healthy or not.
      writer.Property("hosts", report.CacheHosts.Count);
      writer.EndObject();

      return ServiceHttpResponse.Json(ready ? HttpStatusCode.OK : HttpStatusCode.ServiceUnavailable, writer.ToString());
    }
  }
}
