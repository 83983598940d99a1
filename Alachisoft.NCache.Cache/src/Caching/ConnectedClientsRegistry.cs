/*
 * Tracks which cluster members each client id is connected to, so a member's loss reports only the
 * clients left with no connection at all. ClientConnected adds one address to a client's set, and
 * ClientsDisconnected removes one address for a batch of clients and drops emptied entries. Both
 * lock the dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching
{
    /// <summary>The clients of a clustered cache and the members each is connected to.</summary>
    public class ConnectedClientsRegistry
    {
        private readonly Dictionary<string, HashSet<Address>> _serversOfClient = new Dictionary<string, HashSet<Address>>();

        public void ClientConnected(string client, Address server)
        {
            lock (_serversOfClient)
            {
                if (!_serversOfClient.TryGetValue(client, out HashSet<Address> servers))
                    _serversOfClient[client] = servers = new HashSet<Address>();
                servers.Add(server);
            }
        }

        /// <summary>The given clients lost <paramref name="server"/>; returns those connected to no member any more.</summary>
        public List<string> ClientsDisconnected(ArrayList clients, Address server, DateTime disconnectedAt)
        {
            List<string> gone = new List<string>();
            lock (_serversOfClient)
            {
                foreach (string client in clients)
                {
                    // A client never registered has nothing to remove and is reported gone at
                    // once.
                    if (!_serversOfClient.TryGetValue(client, out HashSet<Address> servers))
                    {
                        gone.Add(client);
                        continue;
                    }
                    servers.Remove(server);
                    // A client on members A and B that loses A stays registered; losing B later
                    // returns it.
                    if (servers.Count > 0) continue;
                    _serversOfClient.Remove(client);
                    gone.Add(client);
                }
            }
            return gone;
        }
    }
}
