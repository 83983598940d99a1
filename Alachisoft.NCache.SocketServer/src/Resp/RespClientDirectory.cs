using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>One row for CLIENT LIST: everything it needs to call itself.</summary>
    internal sealed class RespClientEntry
    {
        public string      ClientId;
        public IPAddress   Address;
        public int         Port;
        public long        BytesSent;
        public long        BytesReceived;

        /// <summary>The NCache-side client record, where there is one.</summary>
        public ClientInfo Info;
    }

    /// <summary>
    /// Maps a cache name to its RESP listener. This serves CLIENT LIST.
    /// </summary>
    internal static class RespClientDirectory
    {
        internal static void Register(string cacheName, RespListener listener)
        {
            if (string.IsNullOrEmpty(cacheName) || listener == null) return;
            // The latest registration replaces any earlier listener for the same cache name.
            Listeners[cacheName] = listener;
        }

        internal static void Unregister(string cacheName, RespListener listener)
        {
            if (string.IsNullOrEmpty(cacheName)) return;
            // Only if still the owner: a slow restart must not unregister its own successor.
            ((ICollection<KeyValuePair<string, RespListener>>) Listeners).Remove(
                new KeyValuePair<string, RespListener>(cacheName, listener));
        }

        internal static List<RespClientEntry> ClientsOf(string cacheId)
        {
            RespListener listener;
            if (string.IsNullOrEmpty(cacheId) || !Listeners.TryGetValue(cacheId, out listener))
                return new List<RespClientEntry>();

            // A listener that fails to enumerate its clients gives an empty list, so CLIENT LIST
            // never errors.
            try { return listener.RegisteredClients(); }
            catch (Exception ex) { RespLog.Detail("RespClientDirectory", ex.Message); return new List<RespClientEntry>(); }
        }

        private static readonly ConcurrentDictionary<string, RespListener> Listeners =
            new ConcurrentDictionary<string, RespListener>(StringComparer.OrdinalIgnoreCase);
    }
}
