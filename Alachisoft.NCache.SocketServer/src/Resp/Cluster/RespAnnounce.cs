using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    /// <summary>Maps the address the server binds to the address its
    /// address-reporting commands announce, for a deployment where the two differ
    /// because the server is reachable through a forwarding port. False throughout
    /// when NCACHE_RESP_ANNOUNCE is unset.</summary>
    internal static class RespAnnounce
    {
        private const string Module = "RespAnnounce";

        /// <summary>
        /// Read once, when the class is first used, so a change to the variable afterwards needs a
        /// restart.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<string, int>> Map = Parse();

        public static bool Enabled => Map.Count > 0;

        /// <summary>Given the IP and port a node's tcp listener bound to, yields the IP and port the bridge should announce to clients in place of that bind address. Identity when Parse found no map entry for the bind address.</summary>
        public static void Resolve(IPAddress host, int port, out string publicHost, out int publicPort)
        {
            publicHost = host == null ? "0.0.0.0" : host.ToString();
            publicPort = port;
            if (Map.Count == 0 || host == null)
            {
                return;
            }
            KeyValuePair<string, int> reported;
            if (!Map.TryGetValue(host.ToString(), out reported))
            {
                return;
            }
            publicHost = reported.Key;
            publicPort = reported.Value;
        }

        /// <summary>Parses NCACHE_RESP_ANNOUNCE in the form bindIp=publicHost:publicPort, bindIp=publicHost:publicPort into a bind address to announcement address map. Entries with a blank bind address or host, a non-numeric port, or no port are silently skipped, and the whole variable being unset, blank, or carrying no valid entry at all yields an empty map, which disables the feature entirely.</summary>
        static Dictionary<string, KeyValuePair<string, int>> Parse()
        {
            var map = new Dictionary<string, KeyValuePair<string, int>>();
            string raw;
            // Reading the environment can throw, for example on a security check; a failure is
            // treated as no mapping.
            try
            {
                raw = Environment.GetEnvironmentVariable("NCACHE_RESP_ANNOUNCE");
            }
            catch
            {
                return map;
            }
            if (string.IsNullOrEmpty(raw))
            {
                return map;
            }
            foreach (string entry in raw.Split(','))
            {
                string pair = entry.Trim();
                if (pair.Length == 0)
                {
                    continue;
                }
                int arrow = pair.IndexOf('=');
                int colon = pair.LastIndexOf(':');
                // The bind part must not be empty, and there must be at least one character
                // between = and the last colon.
                if (arrow <= 0 || colon <= arrow + 1)
                {
                    continue;
                }
                string bind = pair.Substring(0, arrow).Trim();
                string publicHost = pair.Substring(arrow + 1, colon - arrow - 1).Trim();
                int publicPort;
                if (!int.TryParse(pair.Substring(colon + 1).Trim(), out publicPort))
                {
                    continue;
                }
                if (bind.Length == 0 || publicHost.Length == 0)
                {
                    continue;
                }
                // A repeated bind address is overwritten, so its last entry wins.
                map[bind] = new KeyValuePair<string, int>(publicHost, publicPort);
            }
            if (map.Count > 0)
            {
                // The warning prints the raw variable once, including any entries that were
                // skipped.
                RespLog.Warn(Module, "publishing mapped endpoints to clients instead of real ones: " + raw);
            }
            return map;
        }
    }
}
