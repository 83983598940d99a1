/*
 * Loads the RESP listener settings for one cache from an XML file and hands them to the caller as
 * a read-only object. ForCache gets the file path from ResolvePath, loads the XML, picks the first
 * resp-server element whose cache-id matches, requires its enabled attribute to read as true, then
 * fills each property through ReadInt, ReadBool and Attribute. Every failure along that path is
 * logged and becomes a null result. The caller treats null as "no RESP port for this cache". The
 * constructor is private, so ForCache is the only way to get an instance.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// The RESP listener's settings, read from resp.ncconf in the configuration folder.
    /// The XML holds one resp-server element per cache under /configuration/resp-servers.
    ///
    /// Read once, when the cache's RESP listener is created.
    /// </summary>
    internal sealed class RespServerConfig
    {
        /// <summary>
        /// Prefix for every log source in this class, e.g. "RespServerConfig.ForCache".
        /// </summary>
        const string Module = "RespServerConfig";

        /// <summary>The settings file in the config folder.</summary>
        internal const string FileName = "resp.ncconf";

        /// <summary>
        /// Fallback values that ReadInt returns when an attribute is missing or does not parse as
        /// an integer.
        /// </summary>
        public const int DefaultPort = 9981;
        public const int DefaultMaxConnections = 1000;
        public const int DefaultIdleTimeout = 0;

        /// <summary>TCP port the listener binds to.</summary>
        public int Port { get; private set; }

        /// <summary>Bind address; empty means all interfaces.</summary>
        public string BindIp { get; private set; }

        /// <summary>Most connections served at once.</summary>
        public int MaxConnections { get; private set; }

        /// <summary>The idle-timeout setting.</summary>
        public int IdleTimeout { get; private set; }

        /// <summary>The crc-enabled setting.</summary>
        public bool CrcEnabled { get; private set; }

        /// <summary>
        /// Seeds the defaults; ForCache's object initializer then assigns every property, using the
        /// same defaults as ReadInt fallbacks.
        /// </summary>
        private RespServerConfig()
        {
            Port = DefaultPort;
            BindIp = string.Empty;
            MaxConnections = DefaultMaxConnections;
            IdleTimeout = DefaultIdleTimeout;
        }

        /// <summary>
        /// The listener settings of one cache, or null when this cache should not
        /// open a RESP port: no file, no entry for it, its entry disabled, or the
        /// file could not be read.
        /// </summary>
        public static RespServerConfig ForCache(string cacheName)
        {
            // A null or empty name could never match a cache-id, so return before touching the
            // file system.
            if (string.IsNullOrEmpty(cacheName))
            {
                return null;
            }

            string path = ResolvePath();
            // ResolvePath has already logged why it returned null.
            if (path == null)
            {
                return null;
            }
            // A missing file is logged only at detail level, because having no file simply turns
            // the feature off for every cache.
            if (!File.Exists(path))
            {
                RespLog.Detail(Module + ".ForCache", "resp.ncconf not found at " + path
                    + "; no cache opens a RESP port.");
                return null;
            }

            try
            {
                XmlDocument document = new XmlDocument();
                // Malformed XML throws here and ends in the catch below, which returns null.
                document.Load(path);

                XmlNode node = null;
                XmlNodeList entries = document.SelectNodes(
                    "/configuration/resp-servers/resp-server");
                if (entries != null)
                {
                    foreach (XmlNode candidate in entries)
                    {
                        string cacheId = Attribute(candidate, "cache-id");
                        // Only cache-id is trimmed before the case-insensitive compare, so
                        // cache-id=" MyCache " matches "mycache". If several entries match, the
                        // first one wins.
                        if (!string.IsNullOrEmpty(cacheId)
                            && cacheId.Trim().Equals(cacheName, StringComparison.OrdinalIgnoreCase))
                        {
                            node = candidate;
                            break;
                        }
                    }
                }

                if (node == null)
                {
                    RespLog.Detail(Module + ".ForCache", "cache '" + cacheName + "' has no entry in "
                        + path + "; RESP listener not started.");
                    return null;
                }

                // The entry must say enabled="true" (any case) or "1". A missing attribute or a
                // value such as "yes" disables the listener.
                if (!ReadBool(node, "enabled"))
                {
                    RespLog.Detail(Module + ".ForCache", "RESP listener disabled for cache '"
                        + cacheName + "' by enabled=\"" + (Attribute(node, "enabled") ?? string.Empty)
                        + "\" in resp.ncconf.");
                    return null;
                }

                // Each numeric attribute falls back to its default on its own. ReadInt returns any
                // parsed int unchanged, so no range is applied here. A missing bind-ip becomes the
                // empty string.
                RespServerConfig config = new RespServerConfig
                {
                    Port = ReadInt(node, "port", DefaultPort, cacheName),
                    BindIp = (Attribute(node, "bind-ip") ?? string.Empty).Trim(),
                    MaxConnections = ReadInt(node, "max-connections", DefaultMaxConnections, cacheName),
                    IdleTimeout = ReadInt(node, "idle-timeout", DefaultIdleTimeout, cacheName),
                    CrcEnabled = ReadBool(node, "crc-enabled")
                };

                RespLog.Detail(Module + ".ForCache", "cache '" + cacheName + "': port " + config.Port
                    + ", max-connections " + config.MaxConnections
                    + ", idle-timeout " + config.IdleTimeout
                    + ", crc-enabled " + config.CrcEnabled
                    + (config.BindIp.Length == 0 ? string.Empty : ", bind-ip " + config.BindIp)
                    + " (from " + path + ")");

                return config;
            }
            catch (Exception ex)
            {
                // Any exception from loading, the XPath query or reading attributes is logged as
                // an error, and the cache gets no listener.
                RespLog.Error(Module + ".ForCache", "could not read " + path + " for cache '" + cacheName
                    + "'; RESP listener not started. " + ex);
                return null;
            }
        }

        /// <summary>
        /// Where resp.ncconf lives: the configured config folder, else the NCache
        /// install folder's \config\.
        /// </summary>
        private static string ResolvePath()
        {
            try
            {
                // The configured folder takes priority; the install folder is used only when this
                // is null or empty.
                string directory = CacheConfigManager.DirName;
                if (string.IsNullOrEmpty(directory))
                {
                    string installDir = AppUtil.InstallDir;
                    if (string.IsNullOrEmpty(installDir))
                    {
                        RespLog.Error(Module + ".ResolvePath", "no NCache configuration folder could "
                            + "be located; RESP listener not started.");
                        return null;
                    }
                    // For an install folder X this gives X\config, and the method returns
                    // X\config\resp.ncconf.
                    directory = Path.Combine(installDir, "config");
                }
                return Path.Combine(directory, FileName);
            }
            catch (Exception ex)
            {
                // An exception while reading either location is handled the same way as finding no
                // folder.
                RespLog.Error(Module + ".ResolvePath", "could not locate " + FileName + ". " + ex);
                return null;
            }
        }

        /// <summary>An attribute's value, or null when absent.</summary>
        private static string Attribute(XmlNode node, string name)
        {
            // XmlNode.Attributes is null for nodes that are not elements.
            if (node == null || node.Attributes == null)
            {
                return null;
            }
            XmlAttribute attribute = node.Attributes[name];
            // The indexer returns null when no attribute has that name.
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>A boolean attribute; absent or unrecognised reads as false.</summary>
        private static bool ReadBool(XmlNode node, string name)
        {
            string raw = Attribute(node, name);
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            raw = raw.Trim();
            // Surrounding whitespace is ignored, so " TRUE " and "1" read as true, while "0",
            // "false" and "on" read as false.
            return raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1";
        }

        /// <summary>An integer attribute, falling back to a default when it is missing or unreadable.</summary>
        private static int ReadInt(XmlNode node, string name, int fallback, string cacheName)
        {
            string raw = Attribute(node, name);
            if (string.IsNullOrEmpty(raw))
            {
                return fallback;
            }
            int value;
            // NumberStyles.Integer allows a sign and surrounding whitespace. A value like "9,981"
            // or one beyond the int range fails, logs a warning and yields the fallback.
            if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            RespLog.Warn(Module + ".ReadInt", "cache '" + cacheName + "': " + name + "=\"" + raw
                + "\" in resp.ncconf is not a number; using " + fallback + ".");
            return fallback;
        }
    }
}
