using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Management
{
    /// <summary>Writes the settings a client application needs to reach a cache (name, servers, port,
    /// credentials, certificate) as an <c>ncache</c> section of appsettings.json or as app.config keys.</summary>
    public static class ClientAppSettingsGenerator
    {
        public enum Format { Json, Xml }

        public class Options
        {
            public string CacheName { get; set; }
            public List<string> Servers { get; set; } = new List<string>();
            public int Port { get; set; }
            public string EndpointType { get; set; }
            /// <summary>Keys as "ncache:Name" at the top level instead of a nested section.</summary>
            public bool Flat { get; set; }
            public bool UseGmsa { get; set; }
            public string UserId { get; set; }
            public string Password { get; set; }
            public string TLSCertPath { get; set; }
        }

        /// <summary>The cache's name, its servers and the service's client port.</summary>
        public static Options FromCacheConfiguration(Config.NewDom.CacheServerConfig config, string cacheName)
        {
            return new Options
            {
                CacheName = cacheName,
                Servers = config.CacheDeployment.Servers.NodesList.Select(node => node.IP).ToList(),
                Port = ServiceConfiguration.Port
            };
        }

        public static string Generate(Options options, Format format)
        {
            Dictionary<string, object> settings = Settings(options);
            if (format == Format.Xml)
                return new XElement("appSettings", settings.Select(pair => new XElement("add", new XAttribute("key", "ncache:" + pair.Key), new XAttribute("value", pair.Value is List<string> list ? string.Join(",", list) : pair.Value)))).ToString();
            object root = options.Flat ? settings.ToDictionary(pair => "ncache:" + pair.Key, pair => pair.Value) : new Dictionary<string, object> { { "ncache", settings } };
            return JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>The appsettings.json text (none: an empty one) with the cache's <c>ncache</c> section, or its flat keys, set; the rest of the file is kept, its comments are not.</summary>
        public static string MergeIntoAppSettings(string existing, Options options)
        {
            JsonObject root = string.IsNullOrWhiteSpace(existing) ? new JsonObject()
                : JsonNode.Parse(existing, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).AsObject();
            JsonObject generated = JsonNode.Parse(Generate(options, Format.Json)).AsObject();
            foreach (KeyValuePair<string, JsonNode> pair in generated.ToList())
            {
                generated.Remove(pair.Key);
                root[pair.Key] = pair.Value;
            }
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>The app.config / web.config text (none: an empty configuration) with the cache's <c>ncache:</c> keys set in its appSettings; other keys are kept.</summary>
        public static string MergeIntoAppConfig(string existing, Options options)
        {
            XDocument document = string.IsNullOrWhiteSpace(existing) ? new XDocument(new XElement("configuration")) : XDocument.Parse(existing);
            XElement appSettings = document.Root.Element("appSettings");
            if (appSettings == null)
                document.Root.Add(appSettings = new XElement("appSettings"));
            foreach (XElement add in XElement.Parse(Generate(options, Format.Xml)).Elements("add"))
            {
                string key = (string)add.Attribute("key");
                appSettings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
                appSettings.Add(add);
            }
            return document.Declaration == null ? document.ToString() : document.Declaration + System.Environment.NewLine + document;
        }

        private static Dictionary<string, object> Settings(Options options)
        {
            var settings = new Dictionary<string, object> { { "CacheName", options.CacheName }, { "Servers", options.Servers }, { "Port", options.Port } };
            if (!string.IsNullOrEmpty(options.EndpointType)) settings["EndpointType"] = options.EndpointType;
            if (options.UseGmsa) settings["UseGmsa"] = true;
            if (!string.IsNullOrEmpty(options.UserId)) settings["UserId"] = options.UserId;
            if (!string.IsNullOrEmpty(options.Password)) settings["Password"] = options.Password;
            if (!string.IsNullOrEmpty(options.TLSCertPath)) settings["TLSCertPath"] = options.TLSCertPath;
            return settings;
        }
    }
}
