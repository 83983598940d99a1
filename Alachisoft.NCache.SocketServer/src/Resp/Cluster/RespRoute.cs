/*
 * Says where a key is served: by the shared Local instance, or by a remote host on a RESP port.
 */
using System.Net;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    internal sealed class RespRoute
    {
        public static readonly RespRoute Local = new RespRoute();

        private RespRoute()
        {
            IsLocal = true;
        }

        public RespRoute(IPAddress host, int port)
        {
            IsLocal = false;
            Host = host;
            Port = port;
        }

        public bool IsLocal { get; }

        public IPAddress Host { get; }

        public int Port { get; }

        /// <summary>
        /// Logs show either "local" or host:port; a null Host leaves just ":port".
        /// </summary>
        public string Endpoint => IsLocal ? "local" : Host?.ToString() + ":" + Port;
    }
}
