/*
 * A SignalR hub that relays console messages between connections and reports connect, disconnect
 * and stop requests to running processes. Hub instances are short-lived, so the connected ids and
 * the KillProcess event are static and shared by all instances. The id list is guarded by a lock
 * on itself. A stop request or a disconnect raises KillProcess with a connection id, and each
 * subscriber decides whether that id is its own.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Alachisoft.NCache.Playground.API.Hubs
{
    public class ConsoleHub : Hub
    {
        
        public delegate void KillProcessOnDisconnect(string connectionId);
        /// <summary>
        /// Static, so subscribers attached through any instance receive every raised id.
        /// </summary>
        public static event KillProcessOnDisconnect KillProcess;
        static IList<string> connectionIds = new List<string>();

        private static bool IsConnected(string connectionId)
        {
            lock (connectionIds)
            {
                return connectionIds.Contains(connectionId);
            }
        }

        public Task ReadLineRecieve(string message, string clientId)
        {
            // Others is every connection except the caller.
            return Clients.Others.SendAsync("RecieveReadLine", message, clientId);
        }

        public void StopCodeExecution(string connectionId)
        {
            // With no subscribers this does nothing.
            if (KillProcess != null)
            {
                KillProcess(connectionId);
            }
        }

        public Task WriteLineMessage(string message, string clientId, string connectionId, string processId)
        {
            // A still-registered target gets the message alone; once that connection is gone, the
            // message goes to all other connections instead.
            if (IsConnected(connectionId))
                return Clients.Client(connectionId).SendAsync("WriteLine", message, clientId, processId);
            else
                return Clients.Others.SendAsync("WriteLine", message, clientId, processId);
        }

        public Task DownloadProgress(double percentage, string clientId, string connectionId)
        {
            if (IsConnected(connectionId))
                return Clients.Client(connectionId).SendAsync("Download", percentage, clientId);
            else
                return Clients.Others.SendAsync("WriteLine", percentage, clientId);
        }

        /// <summary>
        /// Subscribers are notified before the id is removed, so the kill runs while the id is
        /// still listed.
        /// </summary>
        public override Task OnDisconnectedAsync(System.Exception exception)
        {
            if (KillProcess != null)
            {
                KillProcess(Context.ConnectionId);
            }
            lock (connectionIds)
            {
                connectionIds.Remove(Context.ConnectionId);
            }
            return base.OnDisconnectedAsync(exception);
        }

        public override Task OnConnectedAsync()
        {
            lock (connectionIds)
            {
                connectionIds.Add(Context.ConnectionId);
            }
            return base.OnConnectedAsync();
        }
    }
}
