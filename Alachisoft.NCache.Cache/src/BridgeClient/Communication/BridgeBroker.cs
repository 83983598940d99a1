/*
 * Keeps one client connection to a bridge server and runs request/response commands over it.
 * StartServices reads the configuration and creates the Connection, with CommandReceived and
 * ServerLost as its callbacks. It then connects through TryNextServer, which starts a background
 * thread that cycles through the configured servers and ports until ConnectRemoteServer succeeds
 * with the init handshake and any TLS switch. SendCommand records each command in a request table
 * keyed by its id, sends it, and blocks on the command's monitor until ProcessResponse fills in
 * the response or the timeout passes; notification responses go to the event listener instead. On
 * a lost connection ResetBroker fails every pending command, and a new connection attempt starts
 * unless the disconnect was forced.
 */
using System;
using Alachisoft.NCache.Runtime.Exceptions;
namespace Alachisoft.NCache.BridgeClient.Communication
{
    /// <summary>
    /// Representation of broker, which is stand alone in function.
    /// </summary>
    public sealed class BridgeBroker
    {
        #region Private Fields
        #region --------- Connection Fields ---------

        /// <summary>
        /// StartServices creates this only when it is still null, so a configuration assigned
        /// beforehand is kept and supplies the timeouts and retry counts.
        /// </summary>
        internal Alachisoft.NCache.BridgeClient.Configuration.ClientConfiguration _clientConfig;

        /// <summary>
        /// Wrapped around CommandReceived in the constructor and handed to the Connection in
        /// StartServices, so every response read from the socket reaches ProcessResponse.
        /// </summary>
        private OnCommandRecieved _commandReieved;
        /// <summary> The event that should be called if the server is lost due to some fault </summary>
        private OnServerLost _serverLost;
        /// <summary>Callback Notified after bridge has been reconnected</summary>
        private OnReconnectedWithBridge _reconnectWithBridgeCallaback;

        /// <summary> Helps to recover from any broken connection due to some error </summary>
        private Connection _connection;

        /// <summary>
        /// Starts at -1 so that the first id handed out by RequestId is 0.
        /// </summary>
        private long _requestId = -1;

        /// <summary>Listing of all the requests sent to server along with thier callbacks</summary>
        private System.Collections.Hashtable _requestTable = new System.Collections.Hashtable();
        /// <summary> collection of all servers in the cluster. </summary>
        internal System.Collections.Hashtable serverMap = null;

        /// <summary>
        /// Guards creation of the reconnect thread and is the monitor that callers of
        /// TryNextServer(true) wait on until that thread finishes.
        /// </summary>
        private System.Object _connectionMutex = new System.Object();
        /// <summary>
        /// The writer lock is held for a whole connection attempt in TryNextServer(out), so only
        /// one thread walks the server list at a time.
        /// </summary>
        private System.Threading.ReaderWriterLock _lock = new System.Threading.ReaderWriterLock();

        /// <summary>Timeout to aquire connection.</summary>
        private int _connectionMutexTimeout = -1;
        /// <summary>Maximum retries to connect to server.</summary>
        private int _connectionRetries = 5;
        /// <summary>
        /// Used as milliseconds by Thread.Sleep: one sleep between rounds of the server list, and
        /// five times this value between attempts of the reconnect thread.
        /// </summary>
        private int _retryInterval = 1;
        /// <summary>Connection timeout for establish connection.</summary>
        private int _connectionTimeout = 5000;

        /// <summary>ClientId </summary>
        private String _clientId;
        /// <summary>bridgeId</summary>
        private string _bridgeId;
        /// <summary>ServerISP</summary>
        private string _serverId;
        /// <summary>server ip</summary>
        private string ip;

        /// <summary>server port</summary>
        private int _port;

        /// <summary>Callback Notified after replicator has been intialized.</summary>
        private Alachisoft.NCache.BridgeClient.Communication.BridgeReplicatorInitializedCallback _replicatorInitializedCallback;

        /// <summary>
        /// Milliseconds a synchronous command waits for its response. StartServices overwrites it
        /// from the configuration and then raises it to at least 60000.
        /// </summary>
        private int _operationTimeout = 90000;
        /// <summary>
        /// The last load-balancer address that ConnectRemoteServer connected through.
        /// </summary>
        private System.Net.IPAddress _loadBalancerIP;

        /// <summary>
        /// The logger behind the GardaRiaLog property; every log call in this class goes through
        /// it.
        /// </summary>
        private Alachisoft.NCache.Common.Logger.ILogger _gardariaLog;

        /// <summary>
        /// Number of connect attempts made against a load-balancer entry before ConnectRemoteServer
        /// gives up on it.
        /// </summary>
        int _loadBalancerConnectionRetries = 10;

        /// <summary>
        /// This object should be notified about different state change messages.
        /// </summary>
        private IBridgeEventListener _evtListener;

        /// <summary>
        /// Log connection excpetions
        /// </summary>
        private bool _logConnectionExceptions = true;

        /// <summary>
        /// If bridge is being used to send data to remote NCaches
        /// for GatewayProcessType == Replication
        /// </summary>
        private bool _isReplicateToBridge; 

        /// <summary>
        /// The background reconnect thread. At most one is started while this is non-null; it is
        /// cleared under _connectionMutex when the thread ends or the task is wound up.
        /// </summary>
        private System.Threading.Thread _connectionEstablisherThread;

        /// <summary>
        /// Set by StopServices; once true, TryNextServer(bool) returns without starting any further
        /// connection attempts.
        /// </summary>
        private bool _disposed = false;
        #endregion

        private Alachisoft.NCache.Common.Logger.ILogger GardaRiaLog
        {
            get { return _gardariaLog; }
        }

        public bool IsReplicateToBridge
        {
            get { return _isReplicateToBridge; }
        }

        

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the collaborators and wraps CommandReceived and ServerLost as delegates. No
        /// connection is made until StartServices runs.
        /// </summary>
        public BridgeBroker(Alachisoft.NCache.Common.Logger.ILogger GardaRiaLog, string clientId, IBridgeEventListener listener, BridgeReplicatorInitializedCallback replicatorInitializedCallback,OnReconnectedWithBridge reconectCallback)
        {
            _gardariaLog = GardaRiaLog;
            _clientId = clientId;
            // Sets the shared SslConfiguration.IsClient flag, so later TLS handling treats this
            // side as the client.
            Alachisoft.NCache.Common.Communication.Secure.SslConfiguration.IsClient = true;
            _commandReieved = new OnCommandRecieved(this.CommandReceived);
            _serverLost = new OnServerLost(this.ServerLost);
            _evtListener = listener;
            _replicatorInitializedCallback = replicatorInitializedCallback;
            _reconnectWithBridgeCallaback = reconectCallback;
        }
        #endregion

        #region ---------------- Properties ----------------

        /// <summary>
        /// Unique RequestID against each command.
        /// </summary>
        private long RequestId
        {
            // Interlocked.Increment gives every caller a distinct id even when several threads
            // send commands at the same time.
            get { return System.Threading.Interlocked.Increment(ref _requestId); }
        }

        /// <summary>
        /// Start services of broker. reconnect, keep alive and detect requests.
        /// </summary>
        internal void StartServices(string bridgeId, System.Collections.Generic.Dictionary<string, bool> servers, int port,Alachisoft.NCache.Config.ServerMapping serverMapping)
        {
            _bridgeId = bridgeId;

            try
            {
                if (_clientConfig == null)
                {
                    _clientConfig =
                        new Alachisoft.NCache.BridgeClient.Configuration.ClientConfiguration(_bridgeId, servers, port,serverMapping);
                }


                // Timeouts and retry counts come from the configuration, replacing the field
                // defaults.
                _operationTimeout = _clientConfig.Timeout;
                _connectionRetries = _clientConfig.ConnectionRetries;
                _retryInterval = _clientConfig.RetryInterval;
                _connectionTimeout = _clientConfig.ConnectionTimeout;

                // Derived writer-lock timeout in ms. With the defaults, 5 * (5000 + 1) = 25005. If
                // the product is zero or negative, the field keeps -1, which ReaderWriterLock
                // treats as an infinite wait.
                int val = _connectionRetries * (_connectionTimeout + _retryInterval);
                if (val > 0) _connectionMutexTimeout = val;

            }
            catch (System.Exception e)
            {
                if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("Broker.StartServices", e.ToString());
                throw;
            }
            // Applied after reading the configuration, so a sync command always waits at least
            // 60000 ms.
            if (_operationTimeout < 60000)
            {
                _operationTimeout = 60000;
            }
            // The Connection is created only after the timeouts are known. It gets the response
            // and server-lost callbacks that feed ProcessResponse and ServerLost.
            _connection = new Connection(_commandReieved, _serverLost,GardaRiaLog);
            if (!(this.IsConnected))
            {
                try
                {
                    // Blocks until the reconnect thread finishes. A SecurityException raised by
                    // the attempt is logged here and rethrown to the caller.
                    TryNextServer(true);
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.SecurityException e)
                {
                    if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("Broker.StartServices", e.ToString());
                    throw;
                }
                
            }
        }

        #region BridgeCommand-Response

        internal void InitializeBridge(System.Net.IPAddress address, int port, out bool isTlsEnabledOnBridge)
        {
            // The init command carries this client's id, the bridge id, and the cache name and
            // unique id taken from the listener when it is a BridgeClientManager.
            Alachisoft.NCache.BridgeClient.Commands.InitCommand command = new Alachisoft.NCache.BridgeClient.Commands.InitCommand(_clientId,_bridgeId,CacheNameWithAlias,SrcUniqueID);
            // checkConnected is false because this runs while the connection is still being set up
            // and the status latch has not yet reported a finished attempt.
            DoSendCommand(command, false);
            // The reply is read directly from the connection instead of going through
            // ProcessResponse, so the table entry added by DoSendCommand is removed here by hand.
            Alachisoft.NCache.BridgeClient.Commands.CommandResponse response = _connection.RecieveCommandResponse();
            lock (_requestTable.SyncRoot)
            {
                _requestTable.Remove(command.RequestId);
            }

            if (null != response)
            {
                response.ParseResponse();
            }
            isTlsEnabledOnBridge = response.IsTlsEnabled;
            // Stored for later readers through the BridgeProtocolVersion property.
            BridgeProtocolVersion = response.BridgeProtocolVersion;
            bool replicationIntitialized = System.Convert.ToBoolean(response.StartReplication);
            // Tells the owner whether the bridge reported StartReplication, after converting that
            // value with Convert.ToBoolean.
            if (_replicatorInitializedCallback != null) _replicatorInitializedCallback.Invoke(replicationIntitialized);
        }

        #endregion

        /// <summary>
        /// Broker Connected or not.
        /// </summary>
        public bool IsConnected
        {
            // False until StartServices has created the connection.
            get { return _connection == null ? false : _connection.IsConnected; }
        }

        /// <summary>
        /// Gets IP of current connected server
        /// </summary>
        public string Server
        {
            get { return _serverId; }
        }

        /// <summary>
        /// returns connection port
        /// </summary>
        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Set by InitializeBridge from the bridge's init response on each successful connect.
        /// </summary>
        internal int BridgeProtocolVersion {  get; private set; }

        
        /// <summary>
        /// Delegate target for the Connection; every received response is passed straight on to
        /// ProcessResponse.
        /// </summary>
        internal void CommandReceived(Alachisoft.NCache.BridgeClient.Commands.CommandResponse result) { ProcessResponse(result); }
        #endregion

        #region ------ BridgeEventListener ----------

        /// <summary>
        /// understands the the response comes through inter-communicator.
        /// process that response and if required check for the notifiers.
        /// </summary>
        /// <param name="response">Compact binary response</param>
        private void ProcessResponse(Alachisoft.NCache.BridgeClient.Commands.CommandResponse response)
        {
            Alachisoft.NCache.BridgeClient.Commands.CommandBase command = null;
            lock (_requestTable.SyncRoot)
            {
                // Finds the waiting command by the response's request id. It is null for
                // fire-and-forget sends (id -1) and for requests already removed after a timeout
                // or reset.
                command = (Alachisoft.NCache.BridgeClient.Commands.CommandBase)_requestTable[response.RequestId];
            }
            // Every response is stamped with this broker's bridge id before it is handled.
            response.CacheId = _bridgeId;
            switch (response.ResponseType)
            {
                case Alachisoft.NCache.Common.Protobuf.Response.Type.INIT:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.STATUS:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.NAK:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.LOGIN_MULTIPLE:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.ACK:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.ITEM_ADD_BULK:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.ITEM_UPDATE_BULK:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.ITEM_REMOVE_BULK:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.CLEAR:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.BRIDGE_SYNC:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.BRIDGE_STATE:
                case Alachisoft.NCache.Common.Protobuf.Response.Type.REPLICATOR_CONFIG:
                    {
                        // A reply whose sender has already given up, or never registered, is
                        // dropped.
                        if (command == null) return;

                        // The response is set and PulseAll is called while holding the command's
                        // lock, the same lock SendCommand holds around Monitor.Wait, so the waiter
                        // sees the response once it wakes.
                        lock (command)
                        {
                            command.Response = response;
                            // deliver notification to the blocking user thread
                             System.Threading.Monitor.PulseAll(command);
                        }
                        // Logged under the "Broker.SendCommand" source, like the send-side
                        // messages, so both ends of one request id appear together.
                        if (GardaRiaLog.IsInfoEnabled) GardaRiaLog.Info("Broker.SendCommand", "RequestID :" + command.RequestId + " " + command.CommandName + " received respose from server");
                        break;
                    }
                // The cases from here on are notifications pushed by the bridge. Each is forwarded
                // to the event listener, if one exists, and none of them wakes a waiting command.
                case Alachisoft.NCache.Common.Protobuf.Response.Type.BRIDGE_FUNCTIONAL:
                    if (_evtListener != null) _evtListener.OnBridgeFunctional();
                    break;

                case Alachisoft.NCache.Common.Protobuf.Response.Type.BRIDGE_SOURCE_QUEUE_FULL:
                    if (_evtListener != null) _evtListener.OnQueueFull();
                    break;

                case Alachisoft.NCache.Common.Protobuf.Response.Type.BRIDGE_SOURCE_BLOCK:
                    if (_evtListener != null) _evtListener.OnStartStateTransfer();
                    break;

                case Alachisoft.NCache.Common.Protobuf.Response.Type.SERVER_ADDED:

                    // A SERVER_ADDED message with a port of zero or less is ignored.
                    if (response.Port <= 0) break;
                    Alachisoft.NCache.BridgeClient.Configuration.RemoteServer member = new Alachisoft.NCache.BridgeClient.Configuration.RemoteServer(response.IP, response.Port);
                    // The new server joins the configuration's list, so later NextServer rounds in
                    // TryNextServer(out) include it.
                    _clientConfig.AddServer(member);
                    break;

                case Alachisoft.NCache.Common.Protobuf.Response.Type.HEART_BEAT:
                    if (_evtListener != null) _evtListener.OnHeartBeatReceived();
                    break;

                case Alachisoft.NCache.Common.Protobuf.Response.Type.BROKER_STOPPED:
                    if (_evtListener != null) _evtListener.OnBridgeStopped();
                    break;

                case Alachisoft.NCache.Common.Protobuf.Response.Type.BRIDGE_TO_CACHE_EVENT:
                    if (_evtListener != null) _evtListener.OnBridgeToCacheEvent(response.BridgeToCacheEventType);
                    break;

                case Alachisoft.NCache.Common.Protobuf.Response.Type.GET_REPLICATOR_STATUS:
                   if (_evtListener != null) _evtListener.OnGetReplicatorStatus(response.ReplicatorEventType);
                    break; 

            }

            // Final cleanup for any response that matched a pending command, so the table never
            // keeps an entry after its reply has arrived.
            if (command != null)
            {
                lock (_requestTable.SyncRoot)
                {
                    _requestTable.Remove(response.RequestId);
                }
            }
        }

        /// <summary>
        /// Sends a command i.e. an array of objects using thread for execution. Sending side is NOT made multithreaded for sake of INORDER delivery
        /// to reciever.
        /// </summary>
        /// <param name="command">array of o
        /// bjects which has the arguments.</param>
        internal void SendCommand(Alachisoft.NCache.BridgeClient.Commands.CommandBase command)
        {
            // Public entry point: always waits for the connection status latch before sending.
            SendCommand(command, true);
        }

        /// <summary>
        /// Sends a command i.e. an array of objects using thread for execution. Sending side is NOT made multithreaded for sake of INORDER delivery
        /// to reciever.
        /// </summary>
        /// <param name="command">array of o
        /// bjects which has the arguments.</param>
        private void SendCommand(Alachisoft.NCache.BridgeClient.Commands.CommandBase command, bool checkConnected)
        {
            // Blocks until the latch reports any of the bits in 6, which covers both outcome
            // values (2 and 4) that TryNextServer(out) sets when a connection attempt ends.
            if (checkConnected) _connection.StatusLatch.WaitForAny(System.Convert.ToByte(6));
            try
            {
                // Registers the command in the request table (unless it is fire-and-forget) and
                // writes its bytes. On failure the entry has already been removed.
                DoSendCommand(command, checkConnected);

                if (GardaRiaLog.IsInfoEnabled) GardaRiaLog.Info("Broker.SendCommand", "RequestID :" + command.RequestId + " " + command.CommandName + " sent to server");
            }
            catch (ConnectionException)
            {
                // Removes the entry again before the retry, because DoSendCommand will register
                // the command under a new request id.
                lock (_requestTable.SyncRoot)
                {
                    _requestTable.Remove(command.RequestId);
                }

                // Waits for the reconnect thread to finish, then retries the send exactly once.
                // This throws OperationFailedException 35001 if the connection task was wound up.
                TryNextServer(true);

                try
                {
                    // Clears the cached serialized bytes, so the resend is rebuilt with the new
                    // request id assigned by DoSendCommand.
                    command.ResetBytes();
                    DoSendCommand(command, checkConnected);
                }
                catch (ConnectionException)
                {
                    if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("Broker.SendCommand", "RequestID :" + command.RequestId + " " + command.CommandName + " can not sent to server");
                    // A second ConnectionException right after reconnecting becomes
                    // OperationFailedException 35002.
                    throw new Alachisoft.NCache.Runtime.Exceptions.OperationFailedException(35002, Alachisoft.NCache.Common.ErrorHandling.ErrorMessages.GetErrorMessage(35002));
                }
                catch (System.Exception ex)
                {
                    if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("Broker.SendCommand", "RequestID :" + command.RequestId + " " + command.CommandName + " can not sent to server " + ex.ToString());
                    throw new Alachisoft.NCache.Runtime.Exceptions.OperationFailedException(ex.Message, ex);
                }

            }
            catch (Alachisoft.NCache.Runtime.Exceptions.OperationFailedException ex)
            {
                if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("Broker.SendCommand", "RequestID :" + command.RequestId + " " + command.CommandName + " can not sent to server " + ex.ToString());
                throw;
            }
            catch (System.Exception ex)
            {
                if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("Broker.SendCommand", "RequestID :" + command.RequestId + " " + command.CommandName + " can not sent to server " + ex.ToString());
                throw new Alachisoft.NCache.Runtime.Exceptions.OperationFailedException(ex.Message, ex);
            }
            // Waits for the reply. Fire-and-forget and callback-based async commands skip the
            // wait, and so does any command whose reply already arrived during the send.
            lock (command)
            {
                if (command.Response == null && !command.isAsync)
                {
                    // If the entry is already gone, ProcessResponse or ResetBroker handled it
                    // between the send and this check.
                    if (_requestTable.Contains(command.RequestId))
                    {
                        // Monitor.Wait releases the command lock so ProcessResponse or ResetBroker
                        // can set the response and pulse. A timeout with still no response removes
                        // the entry and throws OperationFailedException 35003 with the server
                        // address and command name.
                        if (!System.Threading.Monitor.Wait(command, _operationTimeout) && command.Response == null)
                        {
                            lock (_requestTable.SyncRoot)
                            {
                                _requestTable.Remove(command.RequestId);
                            }

                            if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("Broker.SendCommand", "Operation timed out. No response from the server [" + _connection.IPAddress + "]");
                            throw new Alachisoft.NCache.Runtime.Exceptions.OperationFailedException(35003, Alachisoft.NCache.Common.ErrorHandling.ErrorMessages.GetErrorMessage(35003, new string[] { _connection.IPAddress, command.CommandName }));
                        }
                    }
                    else
                    {
                        // No table entry and no response means the request was dropped. The caller
                        // gets a reset response built with the current server's address instead.
                        command.Response = new Alachisoft.NCache.BridgeClient.Commands.CommandResponse(true, _connection.IPAddress);
                    }

                    // A last guard after waking, so callers can always read command.Response on a
                    // synchronous command.
                    if (command.Response == null)
                    {
                        command.Response = new Alachisoft.NCache.BridgeClient.Commands.CommandResponse(true, _connection.IPAddress);
                    }
                }
               // A reset response means the connection broke while the command was pending; only
               // an info message is written here.
               if (GardaRiaLog.IsInfoEnabled && command.Response.IsBrokerReset) GardaRiaLog.Info("Broker.SendCommand", "RequestID :" + command.RequestId + " " + command.CommandName + " connection with server lost");
            }
        }

        internal bool Connect(out string IpAddress)
        {

            // Makes one full attempt over the configured servers. IpAddress is left empty when
            // nothing connected or the writer lock could not be taken.
            TryNextServer(out IpAddress);
            return IsConnected;
        }

        #endregion

        #region ------------IDisposable -----------


        public void Dispose()
        {
           
        }

        /// <summary>
        /// Send command asynchronously and return immediately
        /// </summary>
        /// <param name="command"></param>
        private void DoSendCommand(Alachisoft.NCache.BridgeClient.Commands.CommandBase command, bool checkConnected)
        {
           
            // Synchronous commands and async commands with a callback get a fresh id and a table
            // entry so their reply can be matched. Other async commands are sent with id -1 and
            // are never tracked.
            if (!command.isAsync || command.asyncCallbackSpecified)
            {
                command.RequestId = RequestId;

                lock (_requestTable.SyncRoot)
                {
                    _requestTable.Add(command.RequestId, command);
                }
            }

            else
            {
                command.RequestId = -1;
            }
            try
            {
                // The bridge id is stamped on the command just before serialization, so ToByte
                // includes it.
                command._bridgeId = _bridgeId;
                _connection.SendCommand(command.ToByte(), checkConnected);
            }
            catch (System.Exception)
            {
                // Removing a -1 id that was never added does nothing, so this cleanup is valid for
                // both kinds of command.
                lock (_requestTable.SyncRoot)
                {
                    _requestTable.Remove(command.RequestId);
                }

                throw;
            }
        }

        /// <summary>
        /// Stop the services of broker. Contains Keep alive, reconnect and detect notifier jobs.
        /// </summary>
        public void StopServices()
        {
            // Set first, so a ServerLost raised by the disconnect below does not start a new
            // connection attempt.
            _disposed = true;
            if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.CriticalInfo("Broker.StopService", "stopping services...");
            if (_connection != null)
            {
                _connection.Disconnect();
            }

            if (_connectionEstablisherThread != null && _connectionEstablisherThread.IsAlive) 
            {
                try
                {
                    // Interrupting makes the reconnect thread's loop break out through its
                    // ThreadInterruptedException handlers.
                    _connectionEstablisherThread.Interrupt();
                    _connectionEstablisherThread = null;
                }
                catch (System.Exception)
                {
                }
            }

            if (GardaRiaLog.IsErrorEnabled) GardaRiaLog.CriticalInfo("Broker.StopService", "service stopped.");
        }

        #endregion

        #region -------------- Connection -------------

        #region Internal methods---------

        /// <summary>
        /// Responsible for keeping track if servers fall down, so that continuous operation
        /// can occur.
        /// </summary>
        public void ServerLost(bool forcedDisconnected)
        {
            // Pending commands are failed before any reconnect, so their waiting threads are
            // released right away.
            ResetBroker();

            // A forced disconnect only fails pending requests; no reconnect is started.
            if (forcedDisconnected) return;
            TryNextServer(true);
        }

        /// <summary>
        /// Resets the broker after a connection break.
        /// </summary>
        private void ResetBroker()
        {
            System.Collections.IEnumerator it = null;
            lock (_requestTable.SyncRoot)
            {
                // The commands are collected first and removed afterwards, because changing the
                // Hashtable while enumerating it would invalidate the enumerator.
                it = _requestTable.Values.GetEnumerator();
                System.Collections.ArrayList removedObjects = new System.Collections.ArrayList();

                while (it.MoveNext())
                {
                    Alachisoft.NCache.BridgeClient.Commands.CommandBase pendingCommand = (Alachisoft.NCache.BridgeClient.Commands.CommandBase)it.Current;
                    // Each pending command gets a reset response carrying the current server
                    // address. That is what its waiter in SendCommand finds when it wakes.
                    pendingCommand.Response = new Alachisoft.NCache.BridgeClient.Commands.CommandResponse(true, _connection.IPAddress);
                    removedObjects.Add(pendingCommand);
                }
                foreach (Alachisoft.NCache.BridgeClient.Commands.CommandBase removedObject in removedObjects)
                {
                    // Pulsing requires owning the command's monitor; this wakes its single waiter
                    // in SendCommand.
                    lock (removedObject)
                    {
                        _requestTable.Remove(removedObject.RequestId);
                        System.Threading.Monitor.Pulse(removedObject);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps making attemtps till a connection is established, with all the available servers, infinitely.
        /// </summary>
        /// <returns></returns>
        private void ReconnectWithBridgeServer()
        {
            // Runs on the background thread started by TryNextServer(bool) and keeps trying until
            // a connection is made or the thread is interrupted or aborted.
            bool connected = false;
            try
            {
                string ipAddress = string.Empty;
                // Keeps trying until connected or interrupted. Other exceptions are logged and
                // retried after the same sleep.
                do
                {
                    try
                    {
                        // Each call walks the whole server list up to _connectionRetries times,
                        // under the writer lock.
                        connected = Connect(out ipAddress);
                        if (!connected)
                        {
                            if (GardaRiaLog != null && GardaRiaLog.IsErrorEnabled) GardaRiaLog.Error("BridgeBroker.ReconnectWithBridgeServer: ", "Failed to connect with the bridge: " + _bridgeId + ".");
                            // With the default interval of 1 this sleeps 5 ms before the next full
                            // attempt.
                            System.Threading.Thread.Sleep(_retryInterval * 5);
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        // Abort and interrupt both end the loop with connected still false. The
                        // finally block still releases the callers that are waiting.
                        break;
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        break;
                    }
                    catch (System.Exception e)
                    {
                        // Other failures, such as a SecurityException from the attempt, are
                        // logged, but only when _logConnectionExceptions is set, and the loop
                        // keeps trying.
                        LogException(e);
                        try
                        {
                            System.Threading.Thread.Sleep(_retryInterval * 5);
                        }
                        catch (System.Threading.ThreadInterruptedException)
                        {
                            break;
                        }
                    }
                } while (!connected);

                if (connected)
                {
                    GardaRiaLog.CriticalInfo("BridgeBroker.ReconnectWithBridgeServer: ", "Connected with the bridge: " + _bridgeId + " using IP Address: " + _connection.IPAddress + ".");
                }
            }
            finally
            {
                // Clears the thread reference so a later TryNextServer can start a new thread, and
                // wakes every caller blocked in TryNextServer(true).
                lock (_connectionMutex)
                {
                    _connectionEstablisherThread = null;
                    System.Threading.Monitor.PulseAll(_connectionMutex);
                }
            }
        }

        /// <summary>
        /// Aborts the ongoing connection retry task
        /// </summary>
        public void WindUpConnectionTask()
        {
            lock (_connectionMutex)
            {
                // Sets status bit 8 on the latch, the value that TryNextServer(bool) checks to
                // refuse new attempts and to throw 35001 at waiting callers.
                _connection.StatusLatch.SetStatusBit(System.Convert.ToByte(5),
                    System.Convert.ToByte(8));
                // aborting connection thread safely ...
                _connectionEstablisherThread = null;
                // Only the reference is dropped here; the running thread is not stopped, and the
                // waiters released now see bit 8 and throw.
                System.Threading.Monitor.PulseAll(_connectionMutex);
            }

        }

        /// <summary>
        /// try to connect to the next available server.
        /// </summary>
        public void TryNextServer(bool waitForConnection)
        {
            // Every check and the wait below run under _connectionMutex, which Monitor.Wait
            // releases while blocked so the reconnect thread's finally block can take it and
            // pulse.
            lock (_connectionMutex)
            {
                if (_connection.IsConnected || _disposed)
                {
                    return;
                }

                // Once the connection task has been wound up (bit 8), no new thread is started.
                if (_connection.StatusLatch.IsAnyBitsSet(System.Convert.ToByte(8)))
                {
                    return;
                }

                if (_connectionEstablisherThread == null)
                {
                    // Only one reconnect thread runs at a time; later callers just wait on the
                    // same mutex for it to finish.
                    _connectionEstablisherThread = new System.Threading.Thread(new System.Threading.ThreadStart(ReconnectWithBridgeServer));
                    _connectionEstablisherThread.Name = "BridgeBroker.ReconnectionThread";
                    _connectionEstablisherThread.IsBackground = true;
                    _connectionEstablisherThread.Start();
                }

                if (waitForConnection && !_connection.IsConnected)
                {
                    // Waits without a timeout until the reconnect thread's finally block or
                    // WindUpConnectionTask pulses the mutex.
                    System.Threading.Monitor.Wait(_connectionMutex);
                }

                // Bit 8 after waking means the connection task was wound up while this caller
                // waited: OperationFailedException 35001.
                if (_connection.StatusLatch.IsAnyBitsSet(System.Convert.ToByte(8)))
                {
                    throw new Alachisoft.NCache.Runtime.Exceptions.OperationFailedException(35001, Alachisoft.NCache.Common.ErrorHandling.ErrorMessages.GetErrorMessage(35001));
                }
            }

            if (waitForConnection && _connection.IsConnected)
            {
                // Called outside the mutex, and only for callers that waited and found the
                // connection up, so the owner can redo its setup after a reconnect.
                _reconnectWithBridgeCallaback.Invoke();
            }
        }

        /// <summary>
        /// Implements try until (No client activated in the configuration file OR Connection available with a client)
        /// An attempt is made to get the connection to next available servers, connect to that one.
        /// </summary>
        private void TryNextServer(out string IPAddress)
        {
            bool connected = false;
            Alachisoft.NCache.BridgeClient.Configuration.RemoteServer startingServer = null;
            System.Collections.ArrayList errorServers = null;
            // Number of full rounds over the server list before giving up.
            int loopCount = _connectionRetries;
            Alachisoft.NCache.Runtime.Exceptions.OperationNotSupportedException opNotSupported = null;
            IPAddress = string.Empty;
            try
            {
                // If the writer lock is not obtained within _connectionMutexTimeout, the method
                // returns at once with no status change and an empty IP.
                _lock.AcquireWriterLock(_connectionMutexTimeout);
            }
            catch (System.Exception) { return; }

            try
            {
                while (loopCount-- > 0)
                {
                    try
                    {
                        // If another path already connected, the loop just marks success.
                        if (!(_connection.IsConnected))
                        {
                            // Marks on the latch that an attempt is running. SetStatusBit is
                            // passed 1 and 6, the same 6 that SendCommand waits on.
                            _connection.StatusLatch.SetStatusBit(System.Convert.ToByte(1),
                                System.Convert.ToByte(6));

                            if (_clientConfig.ServerCount > 0)
                            {

                                // get the first server
                                Alachisoft.NCache.BridgeClient.Configuration.RemoteServer server = _clientConfig.NextServer;
                                // Remembered so the inner loop can tell when NextServer has
                                // wrapped around to where it began.
                                startingServer = server;

                                while (!connected)
                                {
                                    if (server == null) break;

                                    if ((server).IP != null)
                                    {
                                        // Tries each port of the entry's range. With Port 7500 and
                                        // PortRange 2, it tries 7500 and then 7501.
                                        for (int i = 0; i < ((server).PortRange); i += 1)
                                        {
                                            try
                                            {
                                                // Returns false for ordinary connect failures.
                                                // Security and unsupported-operation errors arrive
                                                // as exceptions, are recorded, and the next port is
                                                // tried.
                                                connected = ConnectRemoteServer((server).IP, (server).Port + i, (server).IsLoadBalancer);
                                                if (connected)
                                                {
                                                    IPAddress = (server).IP.ToString();
                                                    break;
                                                }
                                            }
                                            catch (Alachisoft.NCache.Runtime.Exceptions.SecurityException)
                                            {
                                                // Server names that failed with a permission error
                                                // are gathered for the SecurityException the finally
                                                // block builds.
                                                if (errorServers == null) errorServers = new System.Collections.ArrayList();
                                                errorServers.Add(server.Name);
                                            }
                                            catch (Alachisoft.NCache.Runtime.Exceptions.OperationNotSupportedException e)
                                            {
                                                // Only the last such exception is kept; the finally
                                                // block rethrows it if nothing connects.
                                                opNotSupported = e;
                                            }
                                        }
                                    }

                                    if (!connected)
                                    {
                                        server = _clientConfig.NextServer;
                                        // A full cycle back to the starting server means every
                                        // entry failed in this round.
                                        if (startingServer.Equals(server))
                                        {
                                            break; // no body responded in the collection
                                        }
                                    }
                                }

                                if (connected) break; // come out of loop if connection is established.

                                // Pause before the next round of the server list.
                                System.Threading.Thread.Sleep(_retryInterval);
                            }
                            else
                            {
                                // An empty server list is a configuration error rather than a
                                // failed connection.
                                throw new Alachisoft.NCache.Runtime.Exceptions.ConfigurationException("'BridgeClient.ncconf' not found or does not contain server information");
                            }
                        }
                        else
                        {
                            connected = true;
                        }
                    }
                    catch (System.Exception)
                    {
                        throw;
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                #region
                // Outcome written to the latch: a connect gives status 2 and intended value 4 | 1
                // = 5, a failure gives status 4 and intended value 2 | 1 = 3.
                byte status = System.Convert.ToByte(connected == true ? 2 : 4);
                byte intendedStatus = System.Convert.ToByte(((connected == false ? 2 : 4) | 1));
                _connection.StatusLatch.SetStatusBit(status, intendedStatus);
                // The writer lock is released on every path, after the latch has been updated.
                _lock.ReleaseWriterLock();

                if (connected == false)
                {

                    // After a failed attempt, permission errors take priority. The message lists
                    // each recorded name in quotes, for example 'a' ,'b'.
                    if (errorServers != null && errorServers.Count > 0)
                    {
                        bool first = true;
                        System.Text.StringBuilder buffer = new System.Text.StringBuilder("You do not have permissions to perform the operation on : ");
                        System.Collections.IEnumerator i = errorServers.GetEnumerator();
                        while (i.MoveNext())
                        {
                            if (!first)
                            {
                                buffer.Append(" ,");
                            }
                            first = false;
                            buffer.Append("'" + i.Current + "'");
                        }
                        throw new Alachisoft.NCache.Runtime.Exceptions.SecurityException(buffer.ToString());
                    }
                    // With no permission errors, a recorded unsupported-operation error is
                    // rethrown. Otherwise a plain failure just returns with an empty IP.
                    if (opNotSupported != null)
                    {
                        throw opNotSupported;
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Connects to the server at the specified address.
        /// </summary>
        /// <param name="addr">IP address of server.</param>
        /// <returns>True if successused.</returns>
        private bool ConnectRemoteServer(System.Net.IPAddress addr, int port, bool isLoadBalancer)
        {
            // Connects the socket, runs the init handshake, switches to TLS when needed and calls
            // Init. Security and unsupported-operation errors are rethrown; any other error gives
            // false.
            bool connected = false;
            bool isTlsEnabledOnBridge = false;
            try
            {
                if (isLoadBalancer)
                {
                    // A load-balancer entry is retried up to LoadBalancerConnectionRetries times,
                    // 10 by default.
                    int retry = LoadBalancerConnectionRetries;
                    _loadBalancerIP = addr;

                    // When every try fails, retry ends at -1. With 10 retries, success on the
                    // first try breaks with retry at 9.
                    while (retry-- > 0)
                    {
                        try
                        {
                            connected = false;
                            // Disconnects before each try so every try starts from a fresh socket.
                            _connection.Disconnect();
                            connected = _connection.Connect(_loadBalancerIP, port);
                            if (connected)
                            {
                                // An exception from the handshake is swallowed by the empty catch,
                                // and the next try begins.
                                InitializeBridge(_loadBalancerIP, port, out isTlsEnabledOnBridge);
                                break;
                            }
                        }
                        catch { }
                    }

                    // -1 means every load-balancer try failed, so any partly opened connection is
                    // closed.
                    if (retry < 0)
                    {
                        _connection.Disconnect();
                        connected = false;
                    }
                }
                else
                {
                    connected = _connection.Connect(addr, port);
                    if (connected)
                    {
                        InitializeBridge(addr, port, out isTlsEnabledOnBridge);
                    }
                }

                if (connected)
                {
                    // TLS is checked when either side has it enabled, and then both sides must
                    // agree.
                    if (IsTLSEnabledOnLocalOrBridge(isTlsEnabledOnBridge))
                    {
                        // On a mismatch the connection is closed and false is returned, so the
                        // caller moves on to the next port or server.
                        if (!VerifyTlsEnabledOnLocalAndBridge(isTlsEnabledOnBridge, addr.ToString()))
                        {
                            _connection.Disconnect();
                            return connected = false;
                        }

                        // The stream is switched to TLS and initialized as a client after the
                        // plain-text init exchange, but before Init is called.
                        GardaRiaLog.CriticalInfo("ConnectRemoteServer", Alachisoft.NGroups.Blocks.TlsLogMessages.SwitchingToSecureStream);
                       (_connection.SwitchToSecureStream() as Alachisoft.NGroups.Blocks.TLSSocketIO).
                            SecureStream.InitializeAsInternalClient(GardaRiaLog, true, GardaRiaLog.IsInfoEnabled, GardaRiaLog.IsErrorEnabled);
                    }

                    // Init runs only after any TLS switch.
                    _connection.Init();

                    if (GardaRiaLog.IsInfoEnabled)
                    {
                        GardaRiaLog.Info("ConnectRemoteServer", "[local : " + _connection.ClientSocket.LocalEndPoint + " server :" + addr + ":" + port + "] connected successfully");
                    }

                    // once a connection successfully created log next exceptions.
                    _logConnectionExceptions = true;
                }


            }
            catch (System.InvalidOperationException e)
            {
                LogException(e);
                _connection.Disconnect();
                connected = false;
            }
            catch (System.Security.Authentication.AuthenticationException e)
            {
                LogException(e);
                _connection.Disconnect();
                connected = false;
            }
            catch (Alachisoft.NCache.Runtime.Exceptions.SecurityException)
            {
                _connection.Disconnect();
                connected = false;
                throw;
            }
            catch (Alachisoft.NCache.Runtime.Exceptions.OperationNotSupportedException)
            {
                _connection.Disconnect();
                connected = false;
                throw;
            }
            catch (System.Exception e)
            {
                LogException(e);
                _connection.Disconnect();
                connected = false;
            }

            if (connected)
            {
                // Writes 2 and 5 to the latch, the same pair the finally block of
                // TryNextServer(out) writes for a successful attempt.
                _connection.StatusLatch.SetStatusBit(System.Convert.ToByte(2), System.Convert.ToByte(5));
            }

            return connected;
        }

        /// <summary>
        /// If secured connection is enabled on local or not.
        /// </summary>
        /// <param name="isTlsEnabledOnBridge">IsTlsEnabled received from bridge</param>
        /// <returns></returns>
        private bool IsTLSEnabledOnLocalOrBridge(bool isTlsEnabledOnBridge)
        {
            // True when the bridge reported TLS; otherwise the local SslConnectionEnabled setting
            // decides.
            if (!isTlsEnabledOnBridge)
            {
                return Alachisoft.NCache.Common.Communication.Secure.SslConfiguration.SslConnectionEnabled;
            }
            return true;
        }

        /// <summary>
        /// If both nbridge and local node are either configured for secured connection or
        /// both configured for plain connection.
        /// </summary>
        /// <param name="isTlsEnabledOnBridge">If secured connection is enabled on Bridge.</param>
        /// <returns></returns>
        private bool VerifyTlsEnabledOnLocalAndBridge(bool isTlsEnabledOnBridge, string bridgeIP)
        {
            string localIP = _connection.GetLocalIp();
            // In both mismatch cases the address of the side that has TLS enabled is passed to the
            // message first.
            if (Alachisoft.NCache.Common.Communication.Secure.SslConfiguration.SslConnectionEnabled && !isTlsEnabledOnBridge)
            {
                string errMessage = string.Format(Alachisoft.NGroups.Blocks.TlsLogMessages.ConfigurationMismatch, localIP, bridgeIP);
                LogError(errMessage);
                return false;
            }

            else if (isTlsEnabledOnBridge && !Alachisoft.NCache.Common.Communication.Secure.SslConfiguration.SslConnectionEnabled)
            {
                string errMessage = string.Format(Alachisoft.NGroups.Blocks.TlsLogMessages.ConfigurationMismatch, bridgeIP, localIP);
                LogError(errMessage);
                return false;
            }

            return true;
        }

        private void LogException(System.Exception e)
        {
            // Only the first failure is logged. ConnectRemoteServer sets the flag again after each
            // successful connect, which keeps reconnect loops from filling the log.
            if (_logConnectionExceptions)
            {
                _logConnectionExceptions = false;
                LogError(e.Message);
            }
        }

        private void LogError(string errorMessage)
        {
            if (GardaRiaLog.IsErrorEnabled)
            {
                GardaRiaLog.Error("Broker.LogConnectionError", errorMessage);
            }
        }

        /// <summary>Adds a server to existing pool of servers.</summary>
        internal void AddServer(string IP, int port)
        {
            // No effect before StartServices has created the configuration.
            if (_clientConfig != null)
            {
                _clientConfig.AddServer(new Alachisoft.NCache.BridgeClient.Configuration.RemoteServer(IP, port, false));
            }
        }

        #region ---------Bridge Properties -------
        public string CacheNameWithAlias
        {
            get 
            {
                // Both this property and SrcUniqueID read their value from the listener when it is
                // a BridgeClientManager, and return an empty string otherwise. Both go into the
                // init command.
                BridgeClientManager manager = _evtListener as BridgeClientManager;
                if (manager != null)
                {
                    return manager.CacheNameWithAlias;
                }
                return string.Empty;
            }
        }

        public string SrcUniqueID
        {
            get
            {
                BridgeClientManager manager = _evtListener as BridgeClientManager;
                if (manager != null)
                {
                        return manager.SrcCacheUniqueID;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Read by ConnectRemoteServer for every load-balancer entry; defaults to 10.
        /// </summary>
        internal int LoadBalancerConnectionRetries
        {
            get 
            {
                return _loadBalancerConnectionRetries;
            }
            set
            {
                _loadBalancerConnectionRetries = value;
            }
        }
        #endregion
        #endregion
        #endregion
    }

}
