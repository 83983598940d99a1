using System.Net;
using System.Net.Sockets;

namespace Alachisoft.NCache.BridgeClient.Configuration
{
    /// <summary>A bridge node by name (an address or a host name) and port; a load balancer may stand for several.</summary>
    internal sealed class RemoteServer
    {
        public RemoteServer(string name, int port) : this(name, port, false)
        {
        }

        public RemoteServer(string name, int port, bool isLoadBalancer)
        {
            Name = name;
            Port = port;
            IsLoadBalancer = isLoadBalancer;
            IPAddress address;
            if (!IPAddress.TryParse(name, out address))
            {
                try { address = Dns.GetHostAddresses(name)[0]; }
                catch (SocketException) { address = null; }
            }
            IP = address;
        }

        public string Name { get; }

        /// <summary>The node's address; null when the name does not resolve.</summary>
        public IPAddress IP { get; }

        public int Port { get; }

        /// <summary>The ports tried from <see cref="Port"/> on.</summary>
        public int PortRange { get; } = 1;

        public bool IsLoadBalancer { get; }

        public override bool Equals(object obj)
        {
            RemoteServer other = obj as RemoteServer;
            return other != null && string.Equals(other.Name, Name, System.StringComparison.OrdinalIgnoreCase) && other.Port == Port;
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).ToLowerInvariant().GetHashCode() ^ Port;
        }
    }
}
