using System;
using System.IO;
using System.Xml.Linq;
using OpenTelemetry.Exporter;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    /// <summary>A node's OpenTelemetry settings.</summary>
    public class OpenTelemetryConfig : ICompactSerializable
    {
        public bool Enabled { get; set; }

        /// <summary>Whether the clients of this node publish their metrics too.</summary>
        public bool ClientEnabled { get; set; }

        public OpenTelemetryEndpointConfig Logs { get; set; } = new OpenTelemetryEndpointConfig();

        public OpenTelemetryEndpointConfig Metrics { get; set; } = new OpenTelemetryEndpointConfig();

        /// <summary>Where the OTLP metrics exporter sends to (the metrics endpoint).</summary>
        public string Endpoint
        {
            get { return Metrics?.Endpoint; }
            set { (Metrics ??= new OpenTelemetryEndpointConfig()).Endpoint = value; }
        }

        /// <summary>The metrics endpoint's protocol.</summary>
        public string Protocol
        {
            get { return Metrics?.Protocol; }
            set { (Metrics ??= new OpenTelemetryEndpointConfig()).Protocol = value; }
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Enabled);
            writer.Write(ClientEnabled);
            writer.WriteObject(Logs);
            writer.WriteObject(Metrics);
        }

        public void Deserialize(CompactReader reader)
        {
            Enabled = reader.ReadBoolean();
            ClientEnabled = reader.ReadBoolean();
            Logs = reader.ReadObject() as OpenTelemetryEndpointConfig;
            Metrics = reader.ReadObject() as OpenTelemetryEndpointConfig;
        }
    }

    /// <summary>One OTLP exporter's endpoint and protocol.</summary>
    public class OpenTelemetryEndpointConfig : ICompactSerializable
    {
        public string Endpoint { get; set; }

        public string Protocol { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Endpoint);
            writer.WriteObject(Protocol);
        }

        public void Deserialize(CompactReader reader)
        {
            Endpoint = reader.ReadObject() as string;
            Protocol = reader.ReadObject() as string;
        }
    }

    /// <summary>
    /// Reads and writes the node's OpenTelemetry settings in config/otel.ncconf, an element holding
    /// &lt;Enable&gt;, &lt;ClientEnable&gt;, and &lt;Logs&gt; and &lt;Metrics&gt; each with &lt;Endpoint&gt;
    /// and &lt;Protocol&gt;, as tls.ncconf holds its settings. No file: OpenTelemetry is off.
    /// </summary>
    public static class OpenTelemetryConfigManager
    {
        private static string FilePath
        {
            get { return Path.Combine(AppUtil.InstallDir, "config", "otel.ncconf"); }
        }

        public static OpenTelemetryConfig Configuration
        {
            get
            {
                OpenTelemetryConfig config = new OpenTelemetryConfig();
                if (!File.Exists(FilePath)) return config;
                XElement settings = XElement.Load(FilePath);
                bool enabled;
                config.Enabled = bool.TryParse((string)settings.Element("Enable"), out enabled) && enabled;
                config.ClientEnabled = bool.TryParse((string)settings.Element("ClientEnable"), out enabled) && enabled;
                config.Logs = ReadEndpoint(settings.Element("Logs"));
                config.Metrics = ReadEndpoint(settings.Element("Metrics"));
                return config;
            }
        }

        public static void Save(OpenTelemetryConfig config)
        {
            new XElement("configuration",
                new XElement("Enable", config.Enabled),
                new XElement("ClientEnable", config.ClientEnabled),
                new XElement("Logs", new XElement("Endpoint", config.Logs?.Endpoint), new XElement("Protocol", config.Logs?.Protocol)),
                new XElement("Metrics", new XElement("Endpoint", config.Metrics?.Endpoint), new XElement("Protocol", config.Metrics?.Protocol))).Save(FilePath);
        }

        /// <summary>
        /// The metrics exporter's endpoint and protocol from the settings: an absolute endpoint URI or the
        /// "host:port" the tools write (http, or https for "Https"), and "grpc" (the default),
        /// "http/protobuf" ("HttpProtobuf") or "Https". False when either is unusable.
        /// </summary>
        public static bool TryGetMetricsExporter(OpenTelemetryConfig config, out Uri endpoint, out OtlpExportProtocol protocol)
        {
            protocol = OtlpExportProtocol.Grpc;
            string kind = (config?.Protocol ?? "grpc").Trim().ToLowerInvariant();
            string address = config?.Endpoint;
            if (address != null && !address.Contains("://"))
                address = (kind == "https" ? "https://" : "http://") + address;
            if (config == null || !Uri.TryCreate(address, UriKind.Absolute, out endpoint))
            {
                endpoint = null;
                return false;
            }
            switch (kind)
            {
                case "grpc": return true;
                case "http/protobuf": case "httpprotobuf": case "https": protocol = OtlpExportProtocol.HttpProtobuf; return true;
                default: return false;
            }
        }

        private static OpenTelemetryEndpointConfig ReadEndpoint(XElement element)
        {
            return new OpenTelemetryEndpointConfig { Endpoint = (string)element?.Element("Endpoint"), Protocol = (string)element?.Element("Protocol") };
        }
    }
}
