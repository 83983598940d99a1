using System;
using System.Collections.Generic;
using System.Globalization;
using Alachisoft.NCache.SocketServer.Http;

namespace Alachisoft.NCache.SocketServer.HealthCheck
{
  /// <summary>One verification run.</summary>
  public sealed class HealthCheckReport
  {
    public bool Healthy { get; set; }
    public const string StatusHealthy = "Healthy";
    public const string StatusUnhealthy = "Unhealthy";

    public string Status
    {
      get { return Healthy ? StatusHealthy : StatusUnhealthy; }
    }

    /// <summary>
    /// When the verification that produced this report was taken. Probes are answered from a
    /// cached report, so staleness is shown rather than hidden.
    /// </summary>
    public DateTime ObservedUtc { get; set; }

    /// <summary>Milliseconds the verification itself took.</summary>
    public long ProbeMs { get; set; }

    /// <summary>Configured interval between verifications, so callers know the maximum report age.</summary>
    public long IntervalMs { get; set; }

    public string Error { get; set; }

    /// <summary>
    /// Never null by default, so ToJson and host counts can iterate without a check.
    /// </summary>
    public List<CacheHostHealth> CacheHosts { get; set; }
      = new List<CacheHostHealth>();

    /// <summary>Milliseconds since this report was taken.</summary>
    public long AgeMs
    {
      get
      {
        double age = (DateTime.UtcNow - ObservedUtc).TotalMilliseconds;
        // Clamped to 0 so a clock step backwards never shows a negative age.
        return age < 0 ? 0 : (long)age;
      }
    }

    public string ToJson()
    {
      JsonWriter writer = new JsonWriter();

      writer.BeginObject();
      writer.Property("healthy", Healthy);
      writer.Property("status", Status);
      writer.Property("observedUtc", FormatUtc(ObservedUtc));
      writer.Property("ageMs", AgeMs);
      writer.Property("intervalMs", IntervalMs);
      writer.Property("probeMs", ProbeMs);
      if (Error != null) writer.Property("error", Error);

      writer.PropertyName("cacheHosts");
      writer.BeginArray();
      foreach (CacheHostHealth host in CacheHosts)
        host.WriteJson(writer);
      writer.EndArray();

      writer.EndObject();
      return writer.ToString();
    }

    internal static string FormatUtc(DateTime utc)
    {
      // Round-trip "o" format with the invariant culture, so output does not depend on server
      // locale.
      return utc.ToString("o", CultureInfo.InvariantCulture);
    }
  }
}
