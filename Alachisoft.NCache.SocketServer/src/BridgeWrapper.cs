/*
 * Attaches one connected client cache to a bridge, which it looks up by id through
 * BridgeProvider.Provider, and forwards that bridge's events to the client. The constructor checks
 * the bridge, subscribes its handlers and registers the cache with the bridge's membership
 * controller. Each handler turns a bridge event into a client event, queues it on the shared
 * ConnectionManager.CallbackQueue while holding that queue's lock, and pulses a waiting thread.
 * Events that name a cache are forwarded only when the name equals this wrapper's cache name,
 * ignoring case. Dispose detaches the handlers and drops the bridge reference, so the wrapper
 * cannot be used afterwards.
 */
#nullable enable

using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.EventTask;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace Alachisoft.NCache.SocketServer
{
    internal sealed class BridgeWrapper : ICommandExecuter, IDisposable
    {
        /// <summary>
        /// Set to null by Dispose; OnClientDisconnected dereferences it, so it must not run after
        /// disposal.
        /// </summary>
        private Bridge _bridge;

        private string _bridgeId;
        private ClientManager _clientMgr;
        /// <summary>
        /// Incoming event cache names are compared with this value to decide whether an event
        /// belongs to this client.
        /// </summary>
        private string _cacheNameWithAlias;
        public Bridge Bridge { get { return _bridge; } }


        /// <summary>
        /// Throws ArgumentException for a null or empty bridgeId, and a plain Exception when the
        /// bridge is unregistered, stopped or not the active node, checked in that order. Handlers
        /// are attached only after every check passes, so a rejected wrapper leaves nothing
        /// subscribed on the bridge.
        /// </summary>
        public BridgeWrapper(string bridgeId, ClientManager client, string licenceInfo, string userId, string password, byte[] userIdBinary, byte[] paswordBinary, string cacheNameWithAlias,
            string srcUniqueId)
        {

            if (bridgeId == null || bridgeId == string.Empty)
            {
                throw new ArgumentException("bridgeId can not be null or an empty string");
            }
            _cacheNameWithAlias = cacheNameWithAlias;
            _bridgeId = bridgeId;
            _clientMgr = client;
            // Requires BridgeProvider.Provider to be set already; otherwise this line throws
            // NullReferenceException.
            _bridge = BridgeProvider.Provider.GetBridgeInstance(bridgeId);
            if (_bridge == null)
            {
                throw new Exception("Bridge is not registered or not fully functional.");
            }

            if (!_bridge.IsRunning)
            {
                throw new Exception($"Bridge '{bridgeId}' on '{GetLocalIP()}' is not running.");
            }

            if (!_bridge.IsActiveNode)
            {
                throw new Exception($"Bridge'{bridgeId}' on '{GetLocalIP()}' is not active.");
            }


            // Every subscription made here has to be undone in Dispose, or the bridge keeps this
            // wrapper alive and keeps queuing events for its client.
            _bridge.MemberJoined += OnBridgeNodeJoined;
            _bridge.OnQueueFull += OnQueueFull;
            _bridge.OnBridgeIsFunctional += OnBridgeIsFunctional;
            _bridge.OnBridgeStopped += OnBridgeStopped;
            _bridge.OnStartStateTransfer += OnStartStateTransfer;
            _bridge.ReplicatorStatusEvent += OnGetReplicatorStatus;
            // The registration is keyed by srcUniqueId and the client's id; OnClientDisconnected
            // removes it using the ids it is given.
            _bridge.BridgeMembershipController.AddCache(srcUniqueId, client.ClientID, _cacheNameWithAlias);
            _bridge.BridgeToCacheEvent += OnBridgeToCacheEvent;
            string msg = $"Node \"{client.ClientAddress.ToString()}\" of cache \"{cacheNameWithAlias}\" connected to bridge \"{bridgeId}\".";
            _bridge.LogBridgeClientConnectivity(msg);
            AppUtil.LogEvent("NBridgeSvc", msg, EventLogEntryType.Information, 1017, 1040, true);
        }

        /// <summary>
        /// After queuing the stop notice, this polls every 50 ms until the whole shared queue is
        /// empty, not only this event, so that the notice is dispatched before OnCacheStopped runs.
        /// The raising thread stays blocked for as long as other clients' events remain queued.
        /// </summary>
        private void OnBridgeStopped()
        {
            lock (ConnectionManager.CallbackQueue)
            {
                if (_clientMgr != null)
                {
                    ConnectionManager.CallbackQueue.Enqueue(new BridgeStoppedEvent(_clientMgr.ClientID));
                    System.Threading.Monitor.Pulse(ConnectionManager.CallbackQueue);
                }
            }
            while (ConnectionManager.CallbackQueue.Count > 0)
            {
                Thread.Sleep(50);
            }
            if (_clientMgr != null)
                _clientMgr.OnCacheStopped("");
        }
        public void OnBridgeIsFunctional()
        {
            // Checking _clientMgr before taking the shared lock means a wrapper with no client
            // never contends for it; the check is repeated inside the lock, and the other handlers
            // follow the same pattern.
            if (_clientMgr != null)
            {
                lock (ConnectionManager.CallbackQueue)
                {
                    if (_clientMgr != null)
                    {
                        ConnectionManager.CallbackQueue.Enqueue(new BridgeFunctionalEvent(_clientMgr.ClientID));
                        // Monitor.Pulse has to be called while holding the lock on the same
                        // object, which is why it sits inside the lock block; it wakes one thread
                        // waiting on the queue.
                        System.Threading.Monitor.Pulse(ConnectionManager.CallbackQueue);

                    }
                }
            }
        }
        public void OnQueueFull()
        {
            if (_clientMgr != null)
            {
                lock (ConnectionManager.CallbackQueue)
                {
                    if (_clientMgr != null)
                    {
                        ConnectionManager.CallbackQueue.Enqueue(new QueueFullEvent(_clientMgr.ClientID));
                        System.Threading.Monitor.Pulse(ConnectionManager.CallbackQueue);

                    }
                }
            }
        }


        public void OnStartStateTransfer(String sourceCache)
        {
            // A null sourceCache throws here, because Equals is called on it.
            if (!sourceCache.Equals(_cacheNameWithAlias, StringComparison.InvariantCultureIgnoreCase))
                return;

            if (_clientMgr != null)
            {
                lock (ConnectionManager.CallbackQueue)
                {
                    if (_clientMgr != null)
                    {
                        ConnectionManager.CallbackQueue.Enqueue(new StartStateTransferEvent(_clientMgr.ClientID));
                        System.Threading.Monitor.Pulse(ConnectionManager.CallbackQueue);
                    }
                }
            }
        }

        public void OnBridgeNodeJoined(Address joiningMember)
        {
            lock (ConnectionManager.CallbackQueue)
            {
                // Both addresses keep the joining member's IP. nodeAddress keeps the member's own
                // port, while clusterAddress swaps in this server's ConnectionManager.ServerPort.
                // So a member on port 7900 gives a node address on 7900 and a cluster address on
                // the server port.
                Address nodeAddress = new Address(joiningMember.IpAddress, joiningMember.Port);
                Address clusterAddress = new Address(joiningMember.IpAddress, ConnectionManager.ServerPort);
                ConnectionManager.CallbackQueue.Enqueue(new NodeJoinedEvent(_bridgeId, nodeAddress, clusterAddress, _clientMgr.ClientID, false));
                System.Threading.Monitor.Pulse(ConnectionManager.CallbackQueue);

            }
        }

        public void OnGetReplicatorStatus(string cacheId, BridgeReplicatorRole replicatorEventType)
        {
            if (_clientMgr != null)
            {
                lock (ConnectionManager.CallbackQueue)
                {
                    // Here the cache name is matched inside the lock, whereas the state-transfer
                    // and bridge-to-cache handlers return before locking.
                    if (_clientMgr != null && _cacheNameWithAlias.Equals(cacheId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ConnectionManager.CallbackQueue.Enqueue(new BridgeReplicatorStatusEvent(_clientMgr.ClientID, replicatorEventType));
                        System.Threading.Monitor.Pulse(ConnectionManager.CallbackQueue);
                    }
                }
            }
        }

        public void OnBridgeToCacheEvent(string cacheCompleteName, BridgeToCacheEventType bridgeToCacheEventType)
        {
            // cacheCompleteName must be non-null, since Equals is called on it.
            if (!cacheCompleteName.Equals(_cacheNameWithAlias, StringComparison.InvariantCultureIgnoreCase))
                return;

            if (_clientMgr != null)
            {
                lock (ConnectionManager.CallbackQueue)
                {
                    if (_clientMgr != null)
                    {
                        ConnectionManager.CallbackQueue.Enqueue(new BridgeToCacheEvent(_clientMgr.ClientID, bridgeToCacheEventType));
                        System.Threading.Monitor.Pulse(ConnectionManager.CallbackQueue);
                    }
                }
            }
        }

        public string ID { get { return _bridgeId; } }

        /// <summary>The connected cache's name with its alias.</summary>
        public string CacheId { get { return _cacheNameWithAlias; } }

        #region	ICommandExecuter Members

        public void OnClientConnected(String clientID, string cacheId, ClientInfo clientInfo, long count)
        {
            // Nothing to do here. only for peoper cache.
        }

        public void OnClientForceFullyDisconnected(string clientId)
        {
        }

        public void OnClientDisconnected(String clientID, string uniqueCacheId, long count)
        {
            // Undoes the constructor's AddCache for the given unique cache id and client id.
            _bridge.BridgeMembershipController.RemoveCache(uniqueCacheId, clientID);
        }

        public void UpdateSocketServerStats(SocketServerStats stats)
        {
            // Nothing to do here. only for local cache.
        }

        public void RegisterNotification(NotificationsType type)
        {
            // Nothing to do here. only for local cache.
        }

        public void DisposeEnumerator(EnumerationPointer pointer)
        {
            // Nothing to do here. only for local cache.
        }

        #endregion




        #region	IDisposable Members

        /// <summary>
        /// StartStateTransfer handlers are detached by scanning the bridge's invocation list, not
        /// with a direct unsubscribe; the remaining events are then removed one by one.
        /// </summary>
        public void Dispose()
        {
#pragma warning disable CA1806 // suppress the result of the unsubscription operation
            // OnStartStateTransfer handlers that belong to this bridge and client are removed
            // here; the other events subscribed in the constructor are detached below.
            Delegate[] invocationList = _bridge.StateTransferInvocationList;
            if (invocationList != null)
            {
                // Walking from the end keeps the indexes still to be visited unaffected by each
                // removal.
                for (int i = invocationList.Length - 1; i >= 0; i--)
                {
                    StartStateTransferCallBack callback = (StartStateTransferCallBack)invocationList[i];

                    // Every target in the list is cast to BridgeWrapper. A handler is removed when
                    // it has the same bridge id and client id as this wrapper, so matching
                    // handlers from other wrapper instances with that pair are removed too.
                    BridgeWrapper bridge = (BridgeWrapper)callback.Target;
                    if (bridge.ID==this._bridgeId && this._clientMgr.ClientID==bridge._clientMgr.ClientID)
                    {
                        _bridge.OnStartStateTransfer -= callback;
                    }
                }
            }
#pragma warning restore CA1806 // restore the result of the unsubscription operation

            _bridge.MemberJoined -= OnBridgeNodeJoined;
            _bridge.OnQueueFull -= OnQueueFull;
            _bridge.OnBridgeIsFunctional -= OnBridgeIsFunctional;
            _bridge.OnBridgeStopped -= OnBridgeStopped;
            _bridge.ReplicatorStatusEvent -= OnGetReplicatorStatus;
            _bridge.BridgeToCacheEvent -= OnBridgeToCacheEvent;

            // Once these are null, the wrapper is unusable and ID returns null.
            _bridge = null;
            _bridgeId = null;
        }


        public string CacheNameWithAlias
        {
            get { return _cacheNameWithAlias; }
        }
        #endregion

        /// <summary>
        /// Used only to put the machine's address into the constructor's error messages.
        /// </summary>
        private string GetLocalIP()
        {
            string localIPAdd = string.Empty;

            try
            {
                // Connecting a UDP socket sends no datagram; it only makes the OS choose a route
                // and bind a local endpoint, whose address is then read back. Any failure is
                // swallowed, so the result is an empty string.
                using (Socket connection = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    connection.Connect("8.8.8.8", 65530);
                    localIPAdd = ((IPEndPoint)connection.LocalEndPoint).Address.ToString();
                }
            }
            catch
            {
            }

            return localIPAdd;
        }
    }
}
