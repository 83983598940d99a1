using System.Net;

namespace Alachisoft.NCache.Web.Net
{
    /// <summary>A server of the cache's cluster, as the old callbacks report it.</summary>
    public class NodeInfo
    {
        public NodeInfo(IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
        }

        public IPAddress IpAddress { get; }

        public int Port { get; }
    }
}
