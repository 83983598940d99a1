using System.Collections.Generic;
using Alachisoft.NCache.Config;

namespace Alachisoft.NCache.BridgeClient.Configuration
{
    /// <summary>
    /// The bridge nodes a cache's broker may connect to, in turn, with the timings of its
    /// requests and connection attempts (milliseconds).
    /// </summary>
    internal sealed class ClientConfiguration
    {
        private readonly List<RemoteServer> _servers = new List<RemoteServer>();
        private int _current = -1;

        public ClientConfiguration(string bridgeId, Dictionary<string, bool> servers, int port, ServerMapping serverMapping)
        {
            BridgeId = bridgeId;
            ServerMapping = serverMapping;
            if (servers != null)
            {
                foreach (KeyValuePair<string, bool> server in servers)
                    AddServer(new RemoteServer(server.Key, port, server.Value));
            }
        }

        public string BridgeId { get; }

        public ServerMapping ServerMapping { get; }

        /// <summary>How long a request waits for its reply.</summary>
        public int Timeout { get; } = 90000;

        /// <summary>Rounds over all the servers before a connection attempt gives up.</summary>
        public int ConnectionRetries { get; } = 5;

        /// <summary>The pause between two rounds.</summary>
        public int RetryInterval { get; } = 1000;

        public int ConnectionTimeout { get; } = 5000;

        public int ServerCount
        {
            get { lock (_servers) return _servers.Count; }
        }

        /// <summary>The server after the last one given, round the list.</summary>
        public RemoteServer NextServer
        {
            get
            {
                lock (_servers)
                {
                    if (_servers.Count == 0) return null;
                    _current = (_current + 1) % _servers.Count;
                    return _servers[_current];
                }
            }
        }

        /// <summary>Adds a server not in the list yet.</summary>
        public void AddServer(RemoteServer server)
        {
            lock (_servers)
            {
                if (!_servers.Contains(server)) _servers.Add(server);
            }
        }
    }
}
