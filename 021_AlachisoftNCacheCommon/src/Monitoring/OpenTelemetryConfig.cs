using System.IO;
using System.Xml.Linq;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>A node's OpenTelemetry settings.</summary>
    public class OpenTelemetryConfig : ICompactSerializable
    {
        public bool Enabled { get; set; }

        /// <summary>Where the OTLP exporter sends to.</summary>
        public string Endpoint { get; set; }

        /// <summary>"grpc" or "http/protobuf".</summary>
        public string Protocol { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Enabled);
            writer.WriteObject(Endpoint);
            writer.WriteObject(Protocol);
        }

        public void Deserialize(CompactReader reader)
        {
            Enabled = reader.ReadBoolean();
            Endpoint = reader.ReadObject() as string;
            Protocol = reader.ReadObject() as string;
        }
    }

    /// <summary>
    /// Reads the node's OpenTelemetry settings from config/otel.ncconf, an element holding
    /// &lt;Enable&gt;, &lt;Endpoint&gt; and &lt;Protocol&gt; as tls.ncconf holds its settings. No
    /// file: OpenTelemetry is off.
    /// </summary>
    public static class OpenTelemetryConfigManager
    {
        public static OpenTelemetryConfig Configuration
        {
            get
            {
                string path = Path.Combine(AppUtil.InstallDir, "config", "otel.ncconf");
                OpenTelemetryConfig config = new OpenTelemetryConfig();
                if (!File.Exists(path)) return config;
                XElement settings = XElement.Load(path);
                bool enabled;
                config.Enabled = bool.TryParse((string)settings.Element("Enable"), out enabled) && enabled;
                config.Endpoint = (string)settings.Element("Endpoint");
                config.Protocol = (string)settings.Element("Protocol");
                return config;
            }
        }
    }
}
