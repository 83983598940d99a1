using System;
using System.Collections;
using System.Threading;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.SocketServer.EventTask;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// The events sent to the clients that are not replies (the bridge's to its caches): queued
    /// in <see cref="CallbackQueue"/>, each with a <c>Monitor.Pulse</c>, and sent in order by one
    /// thread to the client <see cref="ConnectionTable"/> holds under the event's client id.
    /// </summary>
    public partial class ConnectionManager
    {
        public static readonly Queue CallbackQueue = new Queue();

        /// <summary>Clients by their id, as they registered.</summary>
        public static readonly Hashtable ConnectionTable = new Hashtable();

        /// <summary>The bridge's client port, which its nodes are announced with.</summary>
        public static int ServerPort
        {
            get { return Alachisoft.NCache.Management.BridgeServer.BridgeServerPort; }
        }

        private static readonly Thread s_callbackSender = StartCallbackSender();

        private static Thread StartCallbackSender()
        {
            Thread sender = new Thread(SendCallbacks) { IsBackground = true, Name = "ConnectionManager.SendCallbacks" };
            sender.Start();
            return sender;
        }

        private static void SendCallbacks()
        {
            while (true)
            {
                IEventTask task;
                lock (CallbackQueue)
                {
                    while (CallbackQueue.Count == 0) Monitor.Wait(CallbackQueue);
                    task = (IEventTask)CallbackQueue.Dequeue();
                }
                try
                {
                    task.Process();
                }
                catch (Exception e)
                {
                    SocketServer.Logger?.NCacheLog?.Error("ConnectionManager.SendCallbacks", e.ToString());
                }
            }
        }

        /// <summary>Sends the event to the client; one whose connection is gone leaves the table.</summary>
        public static void AssureSend(ClientManager client, byte[] payload, Priority priority)
        {
            try
            {
                client.SendResponse(payload);
            }
            catch (Exception)
            {
                lock (ConnectionTable) ConnectionTable.Remove(client.ClientID);
                throw;
            }
        }
    }
}
