/*
 * Gives the OpenTelemetry stats collector a private helper that hands the OTLP metrics-exporter
 * lookup to the config manager.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using OpenTelemetry.Exporter;

namespace Alachisoft.NCache.Bridging.Statistics
{
    public partial class OpenTelemetryStatsCollector
    {
        /// <summary>The exporter's endpoint and protocol from the settings (see OpenTelemetryConfigManager.TryGetMetricsExporter).</summary>
        private static bool GetOtlpConfiguration(OpenTelemetryConfig config, out Uri endpoint, out OtlpExportProtocol protocol)
        {
            // The bool result and both out values are exactly the config manager's, with no
            // defaults or checks added here.
            return OpenTelemetryConfigManager.TryGetMetricsExporter(config, out endpoint, out protocol);
        }
    }
}
