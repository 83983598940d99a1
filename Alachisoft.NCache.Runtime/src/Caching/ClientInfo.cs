/*
 * Describes one client connection by identity, host and process. Status uses this namespace's
 * Caching.ConnectivityStatus, not the cache-management enum of the same name.
 */
using System;
using System.Net;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Who a client connected to a cache is.
    /// </summary>
    [Serializable]
    public class ClientInfo
    {
        public string ClientID { get; set; }

        public string AppName { get; set; }

        public IPAddress IPAddress { get; set; }

        public string MachineName { get; set; }

        public int ProcessID { get; set; }

        public ConnectivityStatus Status { get; set; }

        public int ClientVersion { get; set; }
    }
}
