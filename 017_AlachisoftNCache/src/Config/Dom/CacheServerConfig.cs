using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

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
    public class CacheServerConfig
    {
        public string Name { get; set; }

        public bool InProc { get; set; }

        public Log Log { get; set; } = new Log();

        /// <summary>Seconds between two runs of the expiration cleanup.</summary>
        public int CleanInterval { get; set; } = 15;

        public Storage Storage { get; set; } = new Storage();

        /// <summary>The topology, such as <c>local-cache</c>.</summary>
        public string Topology { get; set; } = "local-cache";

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
                        config.Topology = Attribute(topology, "topology") ?? config.Topology;
                }
                configs.Add(config);
            }
            return configs.ToArray();
        }

        private static string Attribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        private static bool Flag(XmlElement element, string name, bool defaultValue)
        {
            string value = Attribute(element, name);
            return value == null ? defaultValue : bool.Parse(value);
        }
    }

    [Serializable]
    public class Log
    {
        public bool Enabled { get; set; } = true;

        public bool TraceErrors { get; set; } = true;

        public bool TraceWarnings { get; set; } = true;

        public bool TraceNotices { get; set; }

        public bool TraceDebug { get; set; }

        public string LogPath { get; set; }
    }

    [Serializable]
    public class Storage
    {
        /// <summary>Where the items live; <c>heap</c> is the one kind there is.</summary>
        public string Type { get; set; } = "heap";

        /// <summary>The most the items may take, in MB.</summary>
        public long Size { get; set; } = 1024;
    }
}
