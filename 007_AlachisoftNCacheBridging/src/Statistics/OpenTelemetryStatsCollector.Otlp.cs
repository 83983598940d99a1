using System;
using Alachisoft.NCache.Common.Monitoring;
using OpenTelemetry.Exporter;

namespace Alachisoft.NCache.Bridging.Statistics
{
    public partial class OpenTelemetryStatsCollector
    {
        /// <summary>
        /// The exporter's endpoint and protocol from the settings: an absolute endpoint URI, and
        /// "grpc" (the default) or "http/protobuf". False when either is unusable.
        /// </summary>
        private static bool GetOtlpConfiguration(OpenTelemetryConfig config, out Uri endpoint, out OtlpExportProtocol protocol)
        {
            protocol = OtlpExportProtocol.Grpc;
            if (config == null || !Uri.TryCreate(config.Endpoint, UriKind.Absolute, out endpoint))
            {
                endpoint = null;
                return false;
            }
            switch ((config.Protocol ?? "grpc").Trim().ToLowerInvariant())
            {
                case "grpc": return true;
                case "http/protobuf": protocol = OtlpExportProtocol.HttpProtobuf; return true;
                default: return false;
            }
        }
    }
}
