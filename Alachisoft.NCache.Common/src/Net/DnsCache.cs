/*
 * Resolves IP addresses to host names through one shared instance and keeps each result in a
 * concurrent dictionary for the life of the process.
 */
using System.Collections.Concurrent;
using System.Net;

namespace Alachisoft.NCache.Common.Net
{
    /// <summary>Host names of addresses, looked up once each; an address without one stands for itself.</summary>
    public class DnsCache
    {
        private static readonly DnsCache s_instance = new DnsCache();
        private readonly ConcurrentDictionary<IPAddress, string> _names = new ConcurrentDictionary<IPAddress, string>();

        public static DnsCache Instance
        {
            get { return s_instance; }
        }

        public string ResolveAddress(IPAddress address)
        {
            // Under contention the lookup may run more than once, but only one result is stored. A
            // null address makes the dictionary throw.
            return _names.GetOrAdd(address, a =>
            {
                // A SocketException stores the address text, so later calls return it without
                // trying DNS again.
                try { return Dns.GetHostEntry(a).HostName; }
                catch (System.Net.Sockets.SocketException) { return a.ToString(); }
            });
        }
    }
}
