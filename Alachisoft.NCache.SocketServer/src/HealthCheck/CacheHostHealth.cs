using System;
using Alachisoft.NCache.SocketServer.Http;

namespace Alachisoft.NCache.SocketServer.HealthCheck
{
  /// <summary>Verification result for one cache host.</summary>
  public sealed class CacheHostHealth
  {
    public string CacheId { get; set; }
    public int ProcessId { get; set; }                 // The cache host's own process
    public int ManagementPort { get; set; }            // How the service talks to it

    /// <summary>The cache host process is alive.</summary>
    public bool ProcessRunning { get; set; }

    /// <summary>The cache host answered on its management endpoint for this cache.</summary>
    public bool ManagementPortHealthy { get; set; }

    public bool CacheRunning { get; set; }

    /// <summary>
    /// Never set by the verifier and not part of Healthy or the JSON.
    /// </summary>
    public bool ClientPortReachable { get; set; }

    /// <summary>Management-port connection attempts made before settling on a result (1, or 2 when a stale endpoint was refreshed).</summary>
    public int Attempts { get; set; }

    public long LastProbeMs { get; set; }

    /// <summary>Why the cache host is unhealthy, or null when it is healthy.</summary>
    public string Error { get; set; }

    public DateTime SinceUtc { get; set; }

    /// <summary>
    /// All three must hold; a live process whose cache is stopped is unhealthy.
    /// </summary>
    public bool Healthy
    {
      get { return ProcessRunning && ManagementPortHealthy && CacheRunning; }
    }

    internal void WriteJson(JsonWriter writer)
    {
      writer.BeginObject();
      writer.Property("cacheId", CacheId);
      writer.Property("healthy", Healthy);
      writer.Property("processId", ProcessId);
      writer.Property("managementPort", ManagementPort);
      writer.Property("processRunning", ProcessRunning);
      writer.Property("managementPortHealthy", ManagementPortHealthy);
      writer.Property("cacheRunning", CacheRunning);
      writer.Property("attempts", Attempts);
      writer.Property("lastProbeMs", LastProbeMs);
      // MinValue means the start time was never read, so "since" is left out.
      if (SinceUtc != DateTime.MinValue)
        writer.Property("since", HealthCheckReport.FormatUtc(SinceUtc));
      if (Error != null) writer.Property("reason", Error);
      writer.EndObject();
    }
  }
}
