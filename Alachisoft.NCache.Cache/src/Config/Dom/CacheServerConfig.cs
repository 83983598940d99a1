using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// One cache's definition as <c>config.ncconf</c> holds it:
    /// <code>
    /// &lt;configuration&gt;
    ///   &lt;cache-config cache-name="demoCache"&gt;
    ///     &lt;cache-settings inproc="False"&gt;
    ///       &lt;logging enabled="True" trace-errors="True" trace-warnings="True" trace-notices="False" trace-debug="False" log-path=""/&gt;
    ///       &lt;cleanup interval="15"/&gt;                          (seconds)
    ///       &lt;storage type="heap" cache-size="1024"/&gt;          (MB)
    ///       &lt;cache-topology topology="local-cache"/&gt;
    ///     &lt;/cache-settings&gt;
    ///   &lt;/cache-config&gt;
    /// &lt;/configuration&gt;
    /// </code>
    /// </summary>
    [Serializable]
    public class CacheServerConfig : ICompactSerializable
    {
        public string Name { get; set; }

        public string ConfigID { get; set; }

        public bool InProc { get; set; }

        public Log Log { get; set; } = new Log();

        /// <summary>Seconds between two runs of the expiration cleanup.</summary>
        public int CleanInterval { get; set; } = 15;

        public Storage Storage { get; set; } = new Storage();

        public AutoLoadBalancing AutoLoadBalancing { get; set; } = new AutoLoadBalancing();

        /// <summary>The topology, such as <c>local-cache</c>.</summary>
        public string Topology { get; set; } = "local-cache";

        /// <summary>The startup loader and refresher; null when the cache has none.</summary>
        public CacheLoader CacheLoader { get; set; }

        /// <summary>The persistence store; null when the cache is not persisted.</summary>
        public NewDom.CacheDataPersistence DataPersistence { get; set; }

        /// <summary>The read-through providers; null when the cache has no backing source.</summary>
        public BackingSource BackingSource { get; set; }

        /// <summary>The custom dependency providers; null when the cache has none.</summary>
        public CustomDependencyProvider CustomDependency { get; set; }

        /// <summary>The client cache's settings; null for a cache that is no client cache.</summary>
        public ClientCacheSettings ClientCacheSettings { get; set; }

        /// <summary>Seconds between a full-data client cache's polls of the cache behind it (<c>synchronization interval</c>).</summary>
        public int SynchronizationInterval { get; set; } = 10;

        /// <summary>The reference data types the cache's full-data client caches hold (<c>client-cache</c>'s <c>ref-datasets</c>); null when none.</summary>
        public RefDatasets RefDatasets { get; set; }

        /// <summary>The bridge the cache sends its writes to; null when it has none.</summary>
        public BridgeConfig Bridge { get; set; }

        /// <summary>The caching modules the cache loads; none when its settings name none.</summary>
        public Modules Modules { get; set; } = new Modules();

        /// <summary>The default expirations; none when its settings name none.</summary>
        public ExpirationPolicy ExpirationPolicy { get; set; } = new ExpirationPolicy();

        /// <summary>The cache's own security (its users); null when its settings have none.</summary>
        public Security Security { get; set; }

        /// <summary>How the members reach each other; null for a cache kept by one member.</summary>
        public CacheClusterSettings Cluster { get; set; }

        /// <summary>The servers the cache is deployed on.</summary>
        public List<CacheDeploymentServer> Servers { get; set; } = new List<CacheDeploymentServer>();

        /// <summary><c>local-cache</c>, <c>client-cache</c> or <c>clustered-cache</c>, as the topology makes it.</summary>
        public string CacheType
        {
            get
            {
                switch ((Topology ?? string.Empty).ToLowerInvariant())
                {
                    case "local-cache":
                    case "local":
                        return "local-cache";
                    case "client-cache":
                        return "client-cache";
                    default:
                        return "clustered-cache";
                }
            }
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Name);
            writer.Write(InProc);
            writer.Write(Log.Enabled);
            writer.Write(Log.TraceErrors);
            writer.Write(Log.TraceWarnings);
            writer.Write(Log.TraceNotices);
            writer.Write(Log.TraceDebug);
            writer.Write(Log.LogPath);
            writer.Write(CleanInterval);
            writer.Write(Storage.Type);
            writer.Write(Storage.Size);
            writer.Write(Topology);
        }

        public void Deserialize(CompactReader reader)
        {
            Name = reader.ReadString();
            InProc = reader.ReadBoolean();
            Log = new Log
            {
                Enabled = reader.ReadBoolean(),
                TraceErrors = reader.ReadBoolean(),
                TraceWarnings = reader.ReadBoolean(),
                TraceNotices = reader.ReadBoolean(),
                TraceDebug = reader.ReadBoolean(),
                LogPath = reader.ReadString()
            };
            CleanInterval = reader.ReadInt32();
            Storage = new Storage { Type = reader.ReadString(), Size = reader.ReadInt64() };
            Topology = reader.ReadString();
        }

        /// <summary>Reads every cache definition of a configuration file.</summary>
        public static CacheServerConfig[] LoadFile(string path)
        {
            return Load(File.ReadAllText(path));
        }

        /// <summary>Reads every cache definition of a configuration document.</summary>
        public static CacheServerConfig[] Load(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.LoadXml(xml);

            List<CacheServerConfig> configs = new List<CacheServerConfig>();
            foreach (XmlElement cacheNode in document.GetElementsByTagName("cache-config"))
            {
                CacheServerConfig config = new CacheServerConfig();
                config.Name = Attribute(cacheNode, "cache-name") ?? Attribute(cacheNode, "name");
                config.ConfigID = Attribute(cacheNode, "config-id");

                XmlElement settings = cacheNode["cache-settings"];
                if (settings != null)
                {
                    config.InProc = Flag(settings, "inproc", false);

                    XmlElement logging = settings["logging"];
                    if (logging != null)
                    {
                        config.Log.Enabled = Flag(logging, "enabled", config.Log.Enabled);
                        config.Log.TraceErrors = Flag(logging, "trace-errors", config.Log.TraceErrors);
                        config.Log.TraceWarnings = Flag(logging, "trace-warnings", config.Log.TraceWarnings);
                        config.Log.TraceNotices = Flag(logging, "trace-notices", config.Log.TraceNotices);
                        config.Log.TraceDebug = Flag(logging, "trace-debug", config.Log.TraceDebug);
                        config.Log.LogPath = Attribute(logging, "log-path");
                    }

                    XmlElement cleanup = settings["cleanup"];
                    if (cleanup != null && Attribute(cleanup, "interval") != null)
                        config.CleanInterval = int.Parse(Attribute(cleanup, "interval"), CultureInfo.InvariantCulture);

                    XmlElement storage = settings["storage"];
                    if (storage != null)
                    {
                        config.Storage.Type = Attribute(storage, "type") ?? config.Storage.Type;
                        if (Attribute(storage, "cache-size") != null)
                            config.Storage.Size = long.Parse(Attribute(storage, "cache-size"), CultureInfo.InvariantCulture);
                    }

                    XmlElement topology = settings["cache-topology"];
                    if (topology != null)
                    {
                        config.Topology = Attribute(topology, "topology") ?? config.Topology;
                        if (topology["cluster-settings"] != null)
                            config.Cluster = CacheClusterSettings.Load(topology["cluster-settings"]);
                    }

                    XmlElement loader = settings["cache-loader"];
                    if (loader != null)
                        config.CacheLoader = CacheLoader.Load(loader);

                    XmlElement persistence = settings["data-persistence"];
                    if (persistence != null)
                        config.DataPersistence = NewDom.CacheDataPersistence.Load(persistence);

                    XmlElement backingSource = settings["backing-source"];
                    if (backingSource != null)
                        config.BackingSource = BackingSource.Load(backingSource);

                    XmlElement customDependency = settings["custom-dependency"];
                    if (customDependency != null)
                        config.CustomDependency = new CustomDependencyProvider { Enabled = Flag(customDependency, "enabled", true), Providers = BackingSource.Providers(customDependency) };

                    XmlElement expirationPolicy = settings["expiration-policy"];
                    if (expirationPolicy != null)
                        config.ExpirationPolicy = ExpirationPolicy.Load(expirationPolicy);

                    XmlElement bridge = settings["cache-bridge"];
                    if (bridge != null)
                        config.Bridge = BridgeConfig.Load(bridge);

                    XmlElement modules = settings["modules"];
                    if (modules != null)
                        config.Modules = Modules.Load(modules);

                    XmlElement clientCacheSettings = settings["client-cache-settings"];
                    if (clientCacheSettings != null)
                        config.ClientCacheSettings = new ClientCacheSettings { Type = Attribute(clientCacheSettings, "type"), ServerCache = Attribute(clientCacheSettings, "server-cache") };

                    XmlElement synchronization = settings["synchronization"];
                    if (synchronization != null)
                        config.SynchronizationInterval = Number(synchronization, "interval", config.SynchronizationInterval);

                    XmlElement refDatasets = settings["client-cache"]?["ref-datasets"];
                    if (refDatasets != null)
                        config.RefDatasets = RefDatasets.Load(refDatasets);
                }
                XmlElement deployment = cacheNode["cache-deployment"];
                if (deployment != null)
                    config.Servers = CacheDeploymentServer.LoadAll(deployment);
                configs.Add(config);
            }
            return configs.ToArray();
        }

        // Attribute readers the configuration sections share.
        internal static string Attribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        internal static bool Flag(XmlElement element, string name, bool defaultValue)
        {
            string value = Attribute(element, name);
            return value == null ? defaultValue : bool.Parse(value);
        }

        internal static int Number(XmlElement element, string name, int defaultValue)
        {
            string value = Attribute(element, name);
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The <c>parameter</c> elements (name, value) below the element.</summary>
        internal static Parameter[] Parameters(XmlElement element)
        {
            List<Parameter> parameters = new List<Parameter>();
            foreach (XmlElement parameter in element.GetElementsByTagName("parameter"))
                parameters.Add(new Parameter { Name = parameter.GetAttribute("name"), ParamValue = parameter.GetAttribute("value") });
            return parameters.ToArray();
        }
    }

    [Serializable]
    public class Log
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; } = true;

        [ConfigurationAttribute("trace-errors")]
        public bool TraceErrors { get; set; } = true;

        [ConfigurationAttribute("trace-warnings")]
        public bool TraceWarnings { get; set; } = true;

        [ConfigurationAttribute("trace-notices")]
        public bool TraceNotices { get; set; }

        [ConfigurationAttribute("trace-debug")]
        public bool TraceDebug { get; set; }

        [ConfigurationAttribute("log-path")]
        public string LogPath { get; set; }
    }

    [Serializable]
    public class Storage
    {
        /// <summary>Where the items live; <c>heap</c> is the one kind there is.</summary>
        [ConfigurationAttribute("type")]
        public string Type { get; set; } = "heap";

        /// <summary>The most the items may take, in MB.</summary>
        [ConfigurationAttribute("cache-size")]
        public long Size { get; set; } = 1024;
    }
}
