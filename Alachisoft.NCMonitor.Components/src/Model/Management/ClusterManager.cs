/*
 * Tracks one named cache cluster: its configured servers, its running servers, how running servers
 * see each other, and the clients connected to them. Initialize connects through the first
 * reachable address and registers a ServerStatsCollector polling task per configured server. Their
 * callbacks update the server lists, raise join, leave and removal events, and start a
 * ClientStatsCollector for each newly running server. Client reports feed two client maps, one
 * keyed by client ID and one by address, which raise connect and disconnect events. Callbacks and
 * most getters share _sync_lock_server_stats, while connections are cached per name under
 * _sync_Server_lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.Management
{
    public class ClusterManager : IDisposable
    {
        /// <summary>
        /// Static slot read and written through Instance; nothing in this class assigns it.
        /// </summary>
        static ClusterManager s_instance;

        #region Private Data Members

        string _monitorID;
        string _clusterName;      
        ConfiguredCacheInfo _configuredCacheInfo;

        /// <summary>
        /// Configured servers, filled at connect and kept in step by the configured-stats callback.
        /// </summary>
        List<ServerNode> _serverNodes = new List<ServerNode>();
        /// <summary>
        /// A node enters when a running-stats report lists it, and leaves only after a direct probe
        /// finds it stopped or unreachable.
        /// </summary>
        List<ServerNode> _runningServerNodes = new List<ServerNode>();
        List<ClientNode> _clientNodes = new List<ClientNode>();

        /// <summary>
        /// Created and started on first use, and a later read restarts it when it is not started,
        /// so every task added through this property goes to a started manager.
        /// </summary>
        public PollingManager PollingManager
        {
            get
            {
                if (_pollingManager == null)
                {
                    _pollingManager = new PollingManager();
                    _pollingManager.Start();
                }
                if (!_pollingManager.IsStarted)
                {
                    _pollingManager.Start();
                }
                return _pollingManager;
            }
        }

        Dictionary<string, ServerStatsCollector> _dictServerStatsToken = new Dictionary<string, ServerStatsCollector>();
        Dictionary<string, ClientStatsCollector> _dictClientStatsToken = new Dictionary<string, ClientStatsCollector>();

        /// <summary>
        /// Clients keyed by IP address text, each with the set of server addresses that report it.
        /// </summary>
        Dictionary<string, ClusterClientNodes> _dictClusterClientNodes = new Dictionary<string, ClusterClientNodes>();
        /// <summary>
        /// Clients keyed by ClientID, each with the server nodes that report it.
        /// </summary>
        Dictionary<string, ClientServer> _dictClientNodes = new Dictionary<string, ClientServer>();

        /// <summary>
        /// Each running node's list of the running servers it reports, keyed by its address text
        /// plus its replica flag, lowercased.
        /// </summary>
        Dictionary<string, ClusterConnectedNodes> _runningServerConnectivity = new Dictionary<string, ClusterConnectedNodes>();

        /// <summary>
        /// _sync_lock is taken around _serverNodes in ConnectToCluster and GetServerNodes;
        /// _sync_Server_lock guards the connection cache; _sync_lock_server_stats is public so
        /// collectors can hold it while raising their events.
        /// </summary>
        object _sync_lock = new object();
        object _sync_Server_lock = new object();
        public object _sync_lock_server_stats = new object();

        private event NodeJoined _nodeJoinedEvent;
        private event NodeLeft _nodeLeftEvent;

        private event NodeAddedToCluster _nodeAddedEvent;
        private event NodeRemovedFromCluster _nodeRemovedEvent;

        private event ClientConnected _clientConnectedEvent;
        private event ClientDisconnected _clientDisconnectedEvent;

        /// <summary>
        /// Stored so that every collector subscribes, and unregistration unsubscribes, this same
        /// delegate.
        /// </summary>
        private ConfiguredServerStatsCollected _eventConfiguredServerStatsCollectedCallback = null;
        private RunningServerStatsCollected _eventRunningServerStatsCollectedCallback = null;

        private ClientStatsCollected _eventClientStatsCollected;

        /// <summary>
        /// Keyed by the exact name or IP text passed to GetCacheServer, so a host name and its IP
        /// get separate connections.
        /// </summary>
        Dictionary<string, CacheServer> _cacheServers = new Dictionary<string, CacheServer>();

        /// <summary>
        /// Captured once when the class is loaded; GetCacheServer compares it with the current
        /// context.
        /// </summary>
        private static RtContextValue _lastContext = RuntimeContext.CurrentContext;
        private PollingManager _pollingManager;

        #endregion

        #region Constructors

        /// <summary>
        /// Only records the name; Initialize must run before any list fills or polling starts.
        /// </summary>
        public ClusterManager(string cluster)
        {
            _clusterName = cluster;
        }
        public CacheTopology CacheTopology
        {
            // Reads configuration fetched at connect, so it throws NullReferenceException until a
            // server has answered.
            get { return _configuredCacheInfo.Topology; }
        }

        /// <summary>
        /// An exception from the last address tried reaches the caller.
        /// </summary>
        public void Initialize(string[] nameOrIPs)
        {

            ConnectToCluster(nameOrIPs);

        }

        public void UnInitialize()
        {

            this.PollingManager.Stop();
            this.PollingManager.Dispose();
            ClearCacheServers();
            _runningServerConnectivity.Clear();
            _dictServerStatsToken.Clear();
            _dictClientStatsToken.Clear();
            _serverNodes.Clear();
            _runningServerConnectivity.Clear();
            _clientNodes.Clear();

        }



        /// <summary>
        /// Connects to the cluster.
        /// </summary>
        bool ConnectToCluster(string[] nameOrIP)
        {
            bool isCacheFound = false;
            int index = 0;

            CacheServer cacheServer = null;
            List<Node> serverNodes;
            
            // Tries each address in order until one yields a connection. With {A, B}, if A throws
            // and B connects, the method returns true. If both throw, B's exception is rethrown.
            // An empty array returns false at once.
            while (index != nameOrIP.Length)
            {
                try
                {
                    cacheServer = this.GetCacheServer(nameOrIP[index]);

                    // When GetCacheServer returns null, the break after the try ends the loop, so
                    // later addresses are not tried and the method returns false.
                    if (cacheServer != null)
                    {
                        serverNodes = cacheServer.GetCacheServers(_clusterName);
                        // Taken from the first server that answers.
                        _configuredCacheInfo = cacheServer.GetCacheConfigurationInfo(_clusterName);

                        // With no configured servers nothing is registered, yet the cache still
                        // counts as found.
                        if (serverNodes?.Count > 0)
                        {
                            lock (_sync_lock)
                            {
                                foreach (Node node in serverNodes)
                                {
                                    // Repeat connects don't list a server twice.
                                    if (!_serverNodes.Contains((ServerNode)node))
                                    {
                                        _serverNodes.Add((ServerNode)node);
                                    }
                                }
                            }
                            lock (_sync_lock)
                            {
                                if (_serverNodes.Count > 0)
                                {
                                    RegisterServerNodeTask();
                                    // Client collectors start here only for nodes already in
                                    // _runningServerNodes; other nodes get theirs when a
                                    // running-stats report first lists them.
                                    RegisterClientNodeTask();
                                }
                                else
                                {
                                    Console.WriteLine("serverNodes length " + _serverNodes.Count.ToString() + " Unable to start messenger");
                                }

                            }
                        }

                        isCacheFound = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    index++;
                    if (index == nameOrIP.Length)
                    {
                        throw ex;
                    }
                    
                    continue;
                }
                break;
            }

            return isCacheFound;
        }

        private void AddRunningServerConnectivity(ServerNode node, List<ServerNode> serverNodes)
        {
            string nodeKey = node.Address?.ToString() + node.IsReplica.ToString();
            nodeKey = nodeKey.ToLower();

            ClusterConnectedNodes connectedNodes;

            if (!_runningServerConnectivity.TryGetValue(nodeKey, out connectedNodes))
            {
                connectedNodes = new ClusterConnectedNodes();
                connectedNodes.Node = node;
                _runningServerConnectivity.Add(nodeKey, connectedNodes);
            }
            else
            {
                // An existing entry gets the new node and has its list rebuilt from this report,
                // so it mirrors the latest report only.
                connectedNodes.Node = node;
                connectedNodes.Servers.Clear();
            }

            foreach (ServerNode serverNode in serverNodes)
            {
                connectedNodes.Servers.Add(serverNode.Address.ToString());
            }
        }

        private void RemoveRunningServerConnectivity(ServerNode node, List<ServerNode> serverNodes)
        {
            // Same key as AddRunningServerConnectivity, so only the entry matching both address
            // and replica flag is removed; a missing key is ignored.
            string nodeKey = node.Address?.ToString() + node.IsReplica.ToString();
            nodeKey = nodeKey.ToLower();
            if (_runningServerConnectivity.ContainsKey(nodeKey))
            {
                _runningServerConnectivity.Remove(nodeKey);
            }
        }

        /// <summary>
        /// Registers the client node task.
        /// </summary>
        private void RegisterClientNodeTask()
        {
            // Set before any client collector subscribes it, so every collector shares this
            // handler.
            this._eventClientStatsCollected = new ClientStatsCollected(this.OnClientStatsCollectedHandler2);

            foreach (ServerNode node in _runningServerNodes)
            {
                RegisterClientStatsTask(node, node.Address.IpAddress.ToString());
            }
        }

        /// <summary>
        /// Registers the server node task.
        /// </summary>
        private void RegisterServerNodeTask()
        {
            // Both callbacks are stored before the loop, because RegisterServerStatsTask
            // subscribes whatever these fields hold.
            this._eventConfiguredServerStatsCollectedCallback = new ConfiguredServerStatsCollected(this.OnConfiguredServerStatsCollectedHandler);
            this._eventRunningServerStatsCollectedCallback = new RunningServerStatsCollected(this.OnRunningServerStatsCollectedHandler);

            foreach (ServerNode node in _serverNodes)
            {
                RegisterServerStatsTask(node, node.Address.IpAddress.ToString());
            }
        }

        /// <summary>
        /// Register the ClientStatsCollector task for specified CacheServerEndPoint.
        /// </summary>
        /// <param name="node">End point of the cache server from which client stats is required.</param>
        private void RegisterClientStatsTask(ServerNode node, string id)
        {
            // Lowercasing maps ids that differ only in case to one task, e.g. "Node1" gives
            // "ClientStatsCollectornode1".
            id = "ClientStatsCollector" + id.ToLower();

            // The connect and the running servers' stats both register a node's task, each on its own thread.
            lock (_dictClientStatsToken)
            if (!_dictClientStatsToken.ContainsKey(id))
            {
                // Creation, polling registration and the map entry all happen under the lock, so a
                // concurrent caller cannot add a second task for the same id.
                ClientStatsCollector serverStatsCollectornew = new ClientStatsCollector(node, this);
                serverStatsCollectornew.TaskId = id;
                serverStatsCollectornew.OnClientStatsStatsUpdateEvent += this._eventClientStatsCollected;
                this.PollingManager.AddPollingTask(serverStatsCollectornew);
                _dictClientStatsToken.Add(id, serverStatsCollectornew);
            }
        }

        /// <summary>
        /// Un-Registers ClientStats Task.
        /// </summary>
        private void UnRegisterClientStatsTask(ServerNode serverNode, string id)
        {
            lock (_sync_lock_server_stats)
            {
                id = "ClientStatsCollector" + id.ToLower();
                ClientStatsCollector task;

                // An id that was never registered is a no-op.
                if (_dictClientStatsToken.TryGetValue(id, out task))
                {
                    task.OnClientStatsStatsUpdateEvent -= this._eventClientStatsCollected;
                    task.Disposed = true;
                    this.PollingManager.RemovePollingTask(id);
                    // The empty report drops this server from every client it reported and raises
                    // disconnects for clients left without a server. It must run before the Remove
                    // below.
                    OnClientStatsCollectedHandler2(serverNode, new List<ClientNode>());
                    _dictClientStatsToken.Remove(id);
                }
            }
        }

        /// <summary>
        /// Registers the ServerStatsCollector task for the specified cache server.
        /// </summary>
        /// <param name="node">cache server</param>
        /// <param name="id">IP address of the cache server</param>
        private void RegisterServerStatsTask(ServerNode node, string id)
        {
            // A repeat call for the same lowercase id returns without creating a second collector.
            id = "ServerStatsCollector" + id.ToLower();

            if (_dictServerStatsToken.ContainsKey(id))
                return;
            {
                ServerStatsCollector serverStatsCollectornew = new ServerStatsCollector(node, this);
                serverStatsCollectornew.TaskId = id;
                // Both stored callbacks must already be set, which RegisterServerNodeTask does
                // before any registration.
                serverStatsCollectornew.OnConfiguredServerStatsUpdateEvent += _eventConfiguredServerStatsCollectedCallback;
                serverStatsCollectornew.OnRunningServerStatsUpdateEvent += _eventRunningServerStatsCollectedCallback;

                this.PollingManager.AddPollingTask(serverStatsCollectornew);
                _dictServerStatsToken.Add(id, serverStatsCollectornew);
            }
        }

        /// <summary>
        /// Unregisters the server with the attached IDs.
        /// </summary>
        private void UnRegisterServerStatsTask(string id)
        {
            // Callers pass the node's IP address text.
            id = "ServerStatsCollector" + id;
            ServerStatsCollector task;
            if (_dictServerStatsToken.TryGetValue(id, out task))
            {
                task.OnConfiguredServerStatsUpdateEvent -= this._eventConfiguredServerStatsCollectedCallback;
                    task.OnRunningServerStatsUpdateEvent -= this._eventRunningServerStatsCollectedCallback;

                task.Disposed = true;
                this.PollingManager.RemovePollingTask(id);
                _dictServerStatsToken.Remove(id);
            }
        }

        /// <summary>
        /// Client stats collector event handler.
        /// </summary>
        /// <param name="serverNode">cache server</param>
        /// <param name="clientNodes">updated clients</param>
        protected void OnClientStatsCollectedHandler2(ServerNode serverNode, List<ClientNode> clientNodes)
        {
            lock (_sync_lock_server_stats)
            {
                // A report for a server whose client collector is no longer registered changes
                // nothing.
                string id = "ClientStatsCollector" + serverNode.Address.IpAddress.ToString();
                if (!_dictClientStatsToken.ContainsKey(id))
                    return;

                // The address-keyed map is updated first, from the same report.
                OnClientStatsCollectedHandler(serverNode, clientNodes);

                Dictionary<string, ClientNode> dictClients = new Dictionary<string, ClientNode>();
                ClientServer clientServer = null;
                foreach (ClientNode client in clientNodes)
                {
                    // JVCACHE clients go only to the address-keyed map; the rest are tracked here
                    // by ClientID, and GetClientNodes takes only the NCACHE ones from this map.
                    if (client.ClientContext != RtContextValue.JVCACHE)
                    {
                        #region Add New Client
                        
                        string clientKey = client.ClientID;

                        if (!_dictClientNodes.ContainsKey(clientKey))
                        {
                            clientServer = new ClientServer();
                            clientServer.Client = client;
                            clientServer.Servers.Add(serverNode);
                            _dictClientNodes.Add(clientKey, clientServer);

                            // Raised once per new ClientID, the first time any server reports it.
                            if (_clientConnectedEvent != null)
                            {
                                _clientConnectedEvent(_clusterName, client);
                            }

                        }
                        else
                        {
                            clientServer = _dictClientNodes[clientKey];
                            if (clientServer.Servers.Contains(serverNode) == false)
                                clientServer.Servers.Add(serverNode);
                        }

                        // Collects the IDs in this report, used below to find clients this server
                        // no longer reports.
                        if (!dictClients.ContainsKey(clientKey))
                        {
                            dictClients.Add(clientKey, client);
                        }

                        #endregion
                    }
                }

                // Keys are collected and removed after the loop, because removing from
                // _dictClientNodes while enumerating its keys would throw.
                List<string> removeList = new List<string>();

                foreach (string clientKey in _dictClientNodes.Keys)
                {
                    if (!dictClients.ContainsKey(clientKey))
                    {
                        clientServer = _dictClientNodes[clientKey];
                        // Only this server is dropped; the client stays while another server still
                        // reports it.
                        clientServer.Servers.Remove(serverNode);
                        if (clientServer.Servers.Count == 0)
                        {
                            removeList.Add(clientKey);
                            // The views keep a client machine by its address: it leaves them with its last client.
                            if (_clientDisconnectedEvent != null && !_dictClientNodes.Values.Any(c => c != clientServer && c.Servers.Count > 0
                                && c.Client.Address.IpAddress.Equals(clientServer.Client.Address.IpAddress)))
                            {
                                _clientDisconnectedEvent(_clusterName, clientServer.Client);
                            }

                        }
                    }
                }

                foreach (string key in removeList)
                {
                    _dictClientNodes.Remove(key);
                }

            }
        }

        /// <summary>
        /// Client stats collector event handler.
        /// </summary>
        /// <param name="serverNode">cache server</param>
        /// <param name="clientNodes">updated clients</param>
        protected void OnClientStatsCollectedHandler(ServerNode serverNode, List<ClientNode> clientNodes)
        {
            lock (_sync_lock_server_stats)
            {
                // This report's clients by address; a repeated address keeps the last client.
                Dictionary<string, ClientNode> clients = new Dictionary<string, ClientNode>();

                foreach (ClientNode client in clientNodes)
                {
                    // NCACHE clients are tracked only by ClientID in the other map.
                    if (client.ClientContext != RtContextValue.NCACHE)
                    {
                        #region Add New Client
                        ClusterClientNodes clusterclientNodes;
                        // An entry keeps the first ClientNode seen for its address; later clients
                        // at that address only add server addresses.
                        if (!_dictClusterClientNodes.TryGetValue(client.Address.IpAddress.ToString(), out clusterclientNodes))
                        {
                            clusterclientNodes = new ClusterClientNodes();
                            clusterclientNodes.Node = client;

                            clusterclientNodes.Servers.Add(serverNode.Address.IpAddress.ToString());

                            _dictClusterClientNodes.Add(client.Address.IpAddress.ToString(), clusterclientNodes);

                            // Raised once per new address.
                            if (_clientConnectedEvent != null)
                            {
                                _clientConnectedEvent(_clusterName, client);
                            }

                        }
                        else
                        {
                            if (clusterclientNodes.Servers.Contains(serverNode.Address.IpAddress.ToString()) == false)
                            {
                                clusterclientNodes.Servers.Add(serverNode.Address.IpAddress.ToString());

                            }
                        }

                        clients[client.Address.IpAddress.ToString()] = client;
                        #endregion
                    }
                }

                // The map is rebuilt rather than edited in place, which drops emptied entries
                // without changing it during enumeration.
                Dictionary<string, ClusterClientNodes> dictTemp = new Dictionary<string, ClusterClientNodes>();

                foreach (ClusterClientNodes clusterClientNodes in _dictClusterClientNodes.Values)
                {
                    if (clusterClientNodes.Servers.Contains(serverNode.Address.IpAddress.ToString()) == true
                        && clients.ContainsKey(clusterClientNodes.Node.Address.IpAddress.ToString()) == false)
                    {
                        clusterClientNodes.Servers.Remove(serverNode.Address.IpAddress.ToString());
                    }

                    // Entries that other servers still report are kept unchanged.
                    if (clusterClientNodes.Servers.Count == 0)
                    {
                        if (_clientDisconnectedEvent != null)
                        {
                            _clientDisconnectedEvent(_clusterName, clusterClientNodes.Node);
                        }

                        continue;
                    }
                    dictTemp.Add(clusterClientNodes.Node.Address.IpAddress.ToString(), clusterClientNodes);
                }

                _dictClusterClientNodes = dictTemp;
            }
        }


        #endregion

        #region All Probe Collector Events
        /// <summary>
        /// Configured server stats collector event handler.
        /// </summary>
        /// <param name="serverNode">cache server</param>
        /// <param name="serverNodes">updated servers</param>
        protected void OnConfiguredServerStatsCollectedHandler(ServerNode node, List<Node> serverNodes)
        {

            // An empty report returns at once, so a report never empties the configured list;
            // ServerStatsCollector raises this only with non-null lists.
            if (serverNodes != null && serverNodes.Count == 0)
            {
                return;
            }

            lock (_sync_lock_server_stats)
            {
                // Walks backwards so removing an item does not shift the ones still to visit. A
                // removed server raises NodeRemovedFromCluster and loses its server collector.
                for (int i = this._serverNodes.Count - 1; i >= 0; i--)
                {
                    ServerNode srvNode = this._serverNodes[i];
                    if (!serverNodes.Contains(srvNode))
                    {
                        _serverNodes.Remove(srvNode);
                        _nodeRemovedEvent?.Invoke(_clusterName, srvNode);

                        UnRegisterServerStatsTask(srvNode.Address.IpAddress.ToString());
                    }
                }

                // Newly listed servers get a server collector; no event is raised for them here.
                foreach (ServerNode srvNode in serverNodes)
                {
                    if (!_serverNodes.Contains(srvNode))
                    {
                        _serverNodes.Add(srvNode);
                        RegisterServerStatsTask((ServerNode)srvNode, srvNode.Address.IpAddress.ToString());
                    }
                }
            }
        }

        private void RemoveNodeHandler(ServerNode serverNode, List<ServerNode> serverNodes)
        {
            if (_nodeLeftEvent != null)
            {
                try
                {
                    // A subscriber's exception is logged so the cleanup below still runs.
                    _nodeLeftEvent(_clusterName, serverNode);
                }
                catch (Exception ex)
                {
                    ErrorLogger.WriteToLog(ex);
                }
            }

            RemoveRunningServerConnectivity(serverNode, serverNodes);
            // Unregistering also feeds an empty client report for this server, so its clients lose
            // it and may be disconnected.
            UnRegisterClientStatsTask(serverNode, serverNode.Address.IpAddress.ToString());
        }

        /// <summary>
        /// Running server stats collector event handler.
        /// </summary>
        /// <param name="serverNode">cache server</param>
        /// <param name="serverNodes">updated servers</param>
        protected void OnRunningServerStatsCollectedHandler(ServerNode node, List<ServerNode> serverNodes)
        {
            lock (_sync_lock_server_stats)
            {
                // Nodes to drop are gathered here and removed after the loop, because
                // _runningServerNodes is being enumerated.
                List<ServerNode> removedRunningServerNodes = new List<ServerNode>();
                List<CacheNodeStatistics> objCacheStats;
                foreach (ServerNode serverNode in _runningServerNodes)
                {
                    // A node missing from this report is not taken as stopped; the server itself
                    // is asked for its cache statistics.
                    if (!serverNodes.Contains(serverNode))
                    {

                        try
                        {
                            var server = GetCacheServer(serverNode.Address.IpAddress.ToString());

                            objCacheStats  = server?.GetCacheStatistics(null);
                            if (objCacheStats != null)
                            {
                                foreach (CacheNodeStatistics t in objCacheStats)
                                {
                                    // Removal happens when any statistics entry reports
                                    // NotRunning.
                                    if (t.Status == CacheNodeStatus.NotRunning)
                                    {
                                        this.RemoveNodeHandler(serverNode, serverNodes);
                                        removedRunningServerNodes.Add(serverNode);
                                    }
                                }
                            }
                            else
                            {
                                
                                // No statistics counts as stopped.
                                this.RemoveNodeHandler(serverNode, serverNodes);
                                removedRunningServerNodes.Add(serverNode);
                            }
                        }
                        catch (System.Net.Sockets.SocketException socketException)
                        {
                            // An unreachable server is removed and its server collector is stopped
                            // as well.
                            this.RemoveNodeHandler(serverNode, serverNodes);
                            removedRunningServerNodes.Add(serverNode);
                            UnRegisterServerStatsTask(serverNode.Address.IpAddress.ToString());
                            ErrorLogger.WriteToLog(socketException);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is only logged, and the node stays running until a
                            // later report.
                            ErrorLogger.WriteToLog(ex);
                        }
                    }
                }

                foreach (ServerNode serverNode in removedRunningServerNodes)
                {
                    // The list may hold a node more than once, hence the check.
                    if (_runningServerNodes.Contains(serverNode))
                    {
                        _runningServerNodes.Remove(serverNode);
                    }
                    // Drops the cached connection without disconnecting it, so the next
                    // GetCacheServer for this address opens a new one.
                    RemoveCacheServer((serverNode).Address.IpAddress.ToString());
                }

                // The reporting node's connectivity is refreshed from its own report.
                AddRunningServerConnectivity(node, serverNodes);

                // Each newly listed node raises NodeJoined, gets a connectivity entry from the
                // same list and starts a client collector; nodes already running are left alone.
                foreach (ServerNode serverNode in serverNodes)
                {
                    if (!_runningServerNodes.Contains(serverNode))
                    {
                        _runningServerNodes.Add(serverNode);

                        if (_nodeJoinedEvent != null)
                        {
                            _nodeJoinedEvent(_clusterName, serverNode);
                        }
                        AddRunningServerConnectivity(serverNode, serverNodes);
                        RegisterClientStatsTask(serverNode, serverNode.Address.IpAddress.ToString());
                    }

                }
            }
        }



        #endregion

        #region Events

        public event NodeJoined OnNodeJoined
        {
            add { this._nodeJoinedEvent += value; }
            remove { this._nodeJoinedEvent -= value; }
        }

        public event NodeLeft OnNodeLeft
        {
            add { this._nodeLeftEvent += value; }
            remove { this._nodeLeftEvent -= value; }
        }

        public event NodeAddedToCluster OnNodeAddedToCluster
        {
            add { _nodeAddedEvent += value; }
            remove { _nodeAddedEvent -= value; }
        }

        public event NodeRemovedFromCluster OnNodeRemovedFromCluster
        {
            add { this._nodeRemovedEvent += value; }
            remove { this._nodeRemovedEvent -= value; }
        }



        public string MonitorID
        {
            get { return _monitorID; }
            set { _monitorID = value; }
        }

        public event ClientConnected OnClientConnected
        {
            add { _clientConnectedEvent += value; }
            remove { _clientConnectedEvent -= value; }
        }

        public event ClientDisconnected OnClientDisconnected
        {
            add { _clientDisconnectedEvent += value; }
            remove { _clientDisconnectedEvent -= value; }
        }
        #endregion

        public static ClusterManager Instance
        {
            get { return s_instance; }
            set { s_instance = value; }
        }


        /// <summary>
        /// Get name of cluster.
        /// </summary>
        public string Name
        {
            get { return this._clusterName; }
        }
        /// <summary>
        /// Get list of servers.
        /// </summary>
        public List<ServerNode> GetServerNodes()
        {
            // Copies under the lock so callers can enumerate while collectors change the list.
            List<ServerNode> serverNodes = new List<ServerNode>();
            lock (_sync_lock)
            {
                foreach (ServerNode serverNode in _serverNodes)
                {
                    serverNodes.Add(serverNode);
                }
            }
            return serverNodes;
        }

        /// <summary>
        /// Get list of running servers.
        /// </summary>
        public List<ServerNode> GetRunningServerNodes()
        {
            List<ServerNode> serverNodes = new List<ServerNode>();
            lock (_sync_lock_server_stats)
            {
                foreach (ServerNode serverNode in _runningServerNodes)
                {
                    serverNodes.Add(serverNode);
                }
            }
            return serverNodes;
        }

        public List<ClusterConnectedNodes> GetRunningNodeConnectivity()
        {
            List<ClusterConnectedNodes> ConnectedServerNodes = new List<ClusterConnectedNodes>();
            lock (_sync_lock_server_stats)
            {
                foreach (var item in _runningServerConnectivity.Values)
                {
                    ConnectedServerNodes.Add(item);
                }
            }
            return ConnectedServerNodes;
        }

        /// <summary>
        /// Gets list of clients.
        /// </summary>

        public List<ClientNode> GetClientNodes()
        {
            // Mixes one entry per address from the address map with one entry per ClientID for
            // NCACHE clients.
            List<ClientNode> clientNodes = new List<ClientNode>();
            lock (_sync_lock_server_stats)
            {
                foreach (ClusterClientNodes clusterClientNodes in _dictClusterClientNodes.Values)
                {
                    clientNodes.Add(clusterClientNodes.Node);
                }
                foreach (ClientServer clientServer in _dictClientNodes.Values)
                {
                    if (clientServer.Client.ClientContext == RtContextValue.NCACHE)
                        clientNodes.Add(clientServer.Client);
                }
            }
            return clientNodes;
        }

        public CacheServer GetCacheServer(string nameOrIP)
        {

            CacheServer cacheSer = null;



            // Hits are read without the lock. Misses take _sync_Server_lock and check again, since
            // another thread may have added the entry meanwhile.
            if (_cacheServers.ContainsKey(nameOrIP))
            {
                cacheSer = _cacheServers[nameOrIP];
            }

            else
            {
                lock (_sync_Server_lock)
                {
                    // If the runtime context differs from the one captured at class load, an
                    // existing entry is disconnected and dropped so it is reopened; disconnect
                    // errors are ignored.
                    if (ClusterManager._lastContext != RuntimeContext.CurrentContext)
                    {

                        if (_cacheServers.ContainsKey(nameOrIP))
                        {
                            try
                            {
                                _cacheServers[nameOrIP].Disconnect();
                                _cacheServers.Remove(nameOrIP);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (_cacheServers.ContainsKey(nameOrIP))
                    {
                        cacheSer = _cacheServers[nameOrIP];
                    }
                    else
                    {
                        try
                        {
                            // On failure the connection is disposed and nothing is cached, so the
                            // next call tries again. If the constructor throws, the failing
                            // Dispose on null is caught and null is returned.
                            cacheSer = new CacheServer(nameOrIP);
                            cacheSer.Connect(_clusterName);
                            _cacheServers.Add(nameOrIP, cacheSer);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                cacheSer.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }

                }
            }

            return cacheSer;
        }

        public void RemoveCacheServer(string nameOrIP)
        {
            lock (_sync_Server_lock)
            {
                if (_cacheServers.ContainsKey(nameOrIP))
                {
                    _cacheServers.Remove(nameOrIP);
                }
            }
        }

        public void ClearCacheServers()
        {
            // Each Disconnect error is swallowed so one server cannot stop the rest; this loop
            // runs outside the lock.
            foreach (CacheServer cacheServer in _cacheServers.Values)
            {
                try
                {
                    cacheServer.Disconnect();
                }
                catch (Exception)
                {
                }
            }

            lock (_sync_Server_lock)
            {
                _cacheServers.Clear();
            }
        }

        public void Dispose()
        {
            // Each connection is disposed here, and then ClearCacheServers disconnects and forgets
            // them.
            if (_cacheServers != null)
            {
                foreach (var cacheServer in _cacheServers)
                {
                    cacheServer.Value.Dispose();
                }
            }

            ClearCacheServers();
        }

    }
}
