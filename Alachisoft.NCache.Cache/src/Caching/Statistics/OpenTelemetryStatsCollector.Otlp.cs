using System;
using Alachisoft.NCache.Common;
using OpenTelemetry.Exporter;

namespace Alachisoft.NCache.Caching.Statistics
{
    internal partial class OpenTelemetryStatsCollector
    {
        /// <summary>The metrics exporter's endpoint and protocol from the node's OpenTelemetry settings; false when either is unusable.</summary>
        private static bool GetOtlpConfiguration(out Uri endpoint, out OtlpExportProtocol protocol, OpenTelemetryConfig config)
        {
            return OpenTelemetryConfigManager.TryGetMetricsExporter(config, out endpoint, out protocol);
        }
    }
}
