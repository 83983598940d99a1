using System;
using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.SocketServer.HealthCheck;

namespace Alachisoft.NCache.SocketServer.Http.Endpoints
{
  /// <summary>
  /// GET /livez - Kubernetes liveness probe.
  ///
  /// Answers 200 as long as the process is running and its HTTP server is serving. Deliberately
  /// inspects neither the cache nor the cluster: a liveness failure is what makes Kubernetes
  /// restart the pod, so reporting cache problems here would recycle a running node for a fault a
  /// restart cannot fix. Cache trouble is reported through /readyz instead.
  /// </summary>
  public sealed class LivenessEndpoint : IServiceHttpEndpoint
  {
    public const string RoutePath = "/livez";

    /// <summary>
    /// Set when the type is first touched, so uptime counts from first use, not from process start.
    /// </summary>
    private static readonly DateTime StartedUtc = DateTime.UtcNow;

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
      JsonWriter writer = new JsonWriter();
      writer.BeginObject();
      writer.Property("status", "Alive");
      writer.Property("service", "NCacheSvc");
      writer.Property("utc", HealthCheckReport.FormatUtc(DateTime.UtcNow));
      // Only proves the process and listener still serve; it never touches the monitor.
      writer.Property("uptimeMs", (long)(DateTime.UtcNow - StartedUtc).TotalMilliseconds);
      writer.EndObject();

      return ServiceHttpResponse.Json(HttpStatusCode.OK, writer.ToString());
    }
  }
}
