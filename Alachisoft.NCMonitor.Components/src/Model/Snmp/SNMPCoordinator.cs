/*
 * Shares one SNMPClient per node string and keeps reconnecting clients that drop. GetSNMPClient
 * creates and registers a client on its first request. A background thread started by the
 * constructor polls the map every three seconds and calls ConnectToSnmpServer on each client whose
 * Connected flag is false. The map is guarded by the coordinator's own monitor.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Model.Snmp.Client;

namespace Alachisoft.NCMonitor.Components.Model.Snmp
{
    // The following class provides "sharing" and "connectivity management" for the client
    // connectivity to the Snmp servers.
    public class SNMPCoordinator : IDisposable
    {

        #region [ Singleton Instance ]

        static SNMPCoordinator s_instance = new SNMPCoordinator();

        public static SNMPCoordinator Instance
        {
            get { return s_instance; }
        }

        #endregion

        #region [ Fields ]

        /// <summary>
        /// The map is keyed by the node string alone, so a later request for the same node with
        /// another cacheId gets the client built by the first request.
        /// </summary>
        private Dictionary<string, SNMPClient> _node2SNMPClientMap = new Dictionary<string, SNMPClient>();

        private Thread _thread;
        /// <summary>
        /// Three seconds pass between reconnect attempts.
        /// </summary>
        private TimeSpan _sleepInterval = new TimeSpan(0, 0, 3);

        #endregion

        #region [ Constructor ]

        public SNMPCoordinator()
        {
            // Each instance starts its own background reconnect thread, so the static singleton's
            // thread runs from type initialization until the process exits.
            _thread = new Thread(Reconnect);
            _thread.IsBackground = true;
            _thread.Name = "SNMPCoordinator.Reconnect";
            _thread.Start();
        }

        #endregion

    
        #region [ Public methods ]

        public SNMPClient GetSNMPClient(string node,string cacheId)
        {
            SNMPClient client = null;
            bool doInitialize = false;

            lock (this)
            {
                if (_node2SNMPClientMap.ContainsKey(node))
                {
                    client = (SNMPClient)_node2SNMPClientMap[node];
                }
                else
                {
                    // A null cacheId selects ClientSNMPClient, which takes its port from a
                    // host:port node string instead of the cluster's port table.
                    if (cacheId == null)
                        client = new ClientSNMPClient(node, cacheId);
                    else
                        client = new SNMPClient(node, cacheId);

                    client.OnDisconnectedFromServer += new DisconnectedFromServer(this.OnConnectionFailureFromServer);
                    _node2SNMPClientMap.Add(node, client);
                    doInitialize = true;
                }
            }

            // Initialization runs outside the lock, so a slow first connect to one node does not
            // block lookups for others. A concurrent caller may receive the mapped client before
            // it has connected.
            if (doInitialize) client.Initialize();
            return client;
        }

   
        #endregion

        #region [ Private methods ]

        private void OnConnectionFailureFromServer(SNMPClient client)
        {
        }

        private void Reconnect()
        {
            List<SNMPClient> clients = new List<SNMPClient>();

            while ( true )
            {
                try
                {
                    lock (this)
                    {
                        clients.Clear();
                        foreach (SNMPClient client in _node2SNMPClientMap.Values)
                        {
                            if (!client.Connected)
                            {
                                clients.Add(client);
                            }
                        }
                    }
                    // Connections are attempted outside the lock, on a snapshot of disconnected
                    // clients, so a slow connect does not hold up GetSNMPClient.
                    foreach (SNMPClient client in clients)
                    {
                        client.ConnectToSnmpServer();
                    }
                    Thread.Sleep(_sleepInterval);
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    // Other errors are logged and the loop continues; only thread interruption or
                    // abort ends it.
                    ErrorLogger.WriteToLog(e);
                }
             }

        }

        #endregion

        #region [ IDisposable ]

        ~SNMPCoordinator()
        {
            ((IDisposable)this).Dispose();
        }

        void IDisposable.Dispose()
        {
        }
        #endregion

    }
}
