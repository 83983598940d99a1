/*
 * Manages a cache node's client link to a bridge. It reads bridge settings from a property table
 * and hands them to a BridgeBroker that owns the connection, then sends typed commands through it;
 * each reply prefers a typed field of the parsed response and falls back to deserializing its raw
 * bytes. Initialize must run before Start, since Start passes the bridge id, server table, port
 * and server mapping collected there to the broker. Passed to the broker as its event listener, it
 * fans incoming notifications out to subscribers, starting each handler on its own task.
 * Heartbeats are timestamped into a queue that one lazily created background thread drains and
 * answers, and Stop interrupts that thread and stops the broker.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;

using Queue = Alachisoft.NCache.Common.DataStructures.Queue;

using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.BridgeClient.Communication;
using Alachisoft.NCache.BridgeClient.Commands;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Config;

namespace Alachisoft.NCache.BridgeClient
{
    /// <summary>
    /// Owns one BridgeBroker for its whole life; every command method below is a synchronous round
    /// trip through it: send the command, then parse cmd.Response before reading any result.
    /// </summary>
    internal class BridgeClientManager : IDisposable, IBridgeEventListener
    {
        /// <summary>
        /// Bridge identity read from the "id" property; stays null until Initialize receives a
        /// property table.
        /// </summary>
        private string _bridgeId;
        /// <summary>
        /// Port used for every bridge server, including those added later by AddServers; stays 9816
        /// when the "port" property is missing or empty.
        /// </summary>
        private int _port = 9816;
        /// <summary>
        /// Built once in the constructor and handed to the broker, so one manager instance presents
        /// the same id for its whole life.
        /// </summary>
        private string _clientId;

        // configuration
        private Dictionary<string,bool> _servers = new Dictionary<string, bool>();
        /// <summary>
        /// Created in the constructor and never replaced, so only IsReplicateToBridge and
        /// IsConnected bother to check it for null.
        /// </summary>
        private BridgeBroker _broker;
        /// <summary>
        /// Private backing delegates for the public events below; the On* methods snapshot them,
        /// and the async handlers remove failing subscribers from them.
        /// </summary>
        private event QueueFullCallback _queueFullEvent;
        private event BridgeFunctionalCallback _bridgeFunctionalEvent;
        private event StartStateTransferCallBack _startStateTransferEvent;
        private event BridgeStoppedCallBack _bridgeStoppedEvent;
        private event ReplicatorStatusCallback _replicatorStatusEvent;
        private event BridgeToCacheEventCallBack _bridgeToCacheEvent;
        /// <summary>
        /// Single background thread that answers heartbeats; created on the first heartbeat and
        /// cleared by Stop so that the next heartbeat starts a fresh one.
        /// </summary>
        private Thread _heartBeatThread;
        /// <summary>
        /// Timestamps of received heartbeats, consumed by the heartbeat thread; the same object is
        /// the lock that guards creating that thread.
        /// </summary>
        private Alachisoft.NCache.Common.DataStructures.Queue _heartBeatQueue = new Alachisoft.NCache.Common.DataStructures.Queue();
        private ILogger _ncacheLog;
        /// <summary>
        /// Set from the broker's connection state after Start, so it can be false even though Start
        /// returned without an exception.
        /// </summary>
        private bool _isStarted = false;
        private string _srcCacheUniqueID;
        private string _cacheNameWithAlias;
        /// <summary>
        /// Built from the "server-end-point" property and passed to the broker on every Start.
        /// </summary>
        private ServerMapping _serverMapping;

        private ILogger NCacheLog
        {
            get { return _ncacheLog; }
        }

        /// <summary>
        /// Alias-qualified cache name sent with replicator-status requests.
        /// </summary>
        public string CacheNameWithAlias
        {
            get { return _cacheNameWithAlias; }
            set { _cacheNameWithAlias = value; }
        }
        public string SrcCacheUniqueID
        {
            get { return _srcCacheUniqueID; }
            set { _srcCacheUniqueID = value; }
        }

        public bool IsReplicateToBridge
        {
            // Reports false rather than throwing when there is no broker.
            get { return _broker == null ? false : _broker.IsReplicateToBridge; }
        }

        public ServerMapping ServerMapping
        {
            get
            {
                return _serverMapping;
            }
            set
            {
                _serverMapping = value;
            }
        }

        public BridgeClientManager(Common.Logger.ILogger NCacheLog,
            BridgeReplicatorInitializedCallback replicatorInitializedCallback, OnReconnectedWithBridge reconnectWithBridgeCallback)
        {
            // Combining a new GUID, the machine name and the process id keeps the id distinct
            // across restarts and across processes on the same host.
            _clientId = Guid.NewGuid().ToString() + ":" + Environment.MachineName + ":" + System.Diagnostics.Process.GetCurrentProcess().Id;
            // The broker is built before _ncacheLog is assigned, so it takes the logger straight
            // from the parameter; passing this makes this instance the broker's event listener.
            _broker = new BridgeBroker(NCacheLog, _clientId, this, replicatorInitializedCallback, reconnectWithBridgeCallback);
            _ncacheLog = NCacheLog;
        }

        /// <summary>
        /// Event invoked on bridge queue full
        /// </summary>
        public event QueueFullCallback QueueFullEvent
        {
            add { this._queueFullEvent += value; }
            remove { this._queueFullEvent -= value; }
        }

        /// <summary>
        /// Event invoked on bridge becoming functional
        /// </summary>
        public event BridgeFunctionalCallback BridgeFunctionalEvent
        {
            add { this._bridgeFunctionalEvent += value; }
            remove { this._bridgeFunctionalEvent -= value; }
        }

        /// <summary>
        /// Event invoked on bridge giving intimation of statestransfer status
        /// </summary>
        public event StartStateTransferCallBack StartStateTransferEvent
        {
            add { this._startStateTransferEvent += value; }
            remove { this._startStateTransferEvent -= value; }
        }

        /// <summary>
        /// Event invoked when bridge is stopped
        /// </summary>
        public event BridgeStoppedCallBack BridgeStoppedEvent
        {
            add { this._bridgeStoppedEvent += value; }
            remove { this._bridgeStoppedEvent -= value; }
        }

        /// <summary>
        /// Event invoked when bridge is invoked to return replicator status
        /// </summary>
        public event ReplicatorStatusCallback ReplicatorStatusEvent
        {
            add { this._replicatorStatusEvent += value; }
            remove { this._replicatorStatusEvent -= value; }
        }

        /// <summary>
        /// Event invoked when bridge raises an event for the cache
        /// </summary>
        public event BridgeToCacheEventCallBack BridgeToCacheEvent
        {
            add { _bridgeToCacheEvent += value; }
            remove { _bridgeToCacheEvent -= value; }
        }

        public bool IsStarted
        {
            get { return _isStarted; }
        }

        /// <summary>
        /// Intilialize the client manager.
        /// </summary>
        /// <param name="properties">propterties collection for the client manager</param>
        /// <exception cref="Exception">invalid port specification or no bridge server node specified</exception>
        public void Initialize(Hashtable properties)
        {
            try
            {
                // A null table leaves everything at its defaults: no id, port 9816 and an empty
                // server table, with no exception raised.
                if (properties != null)
                {
                    _bridgeId = properties["id"] as string;
                    // Only a non-null end-point entry replaces the mapping, and that entry must be
                    // a Hashtable or the cast throws.
                    if (properties["server-end-point"] != null)
                        ServerMapping = new ServerMapping((Hashtable)properties["server-end-point"]);

                    string portStr = properties["port"] as string;
                    // An empty string is treated like a missing port, so the default stays.
                    if (portStr != null && portStr != System.String.Empty)
                    {
                        try
                        {
                            _port = Convert.ToInt32(portStr);
                        }
                        catch (Exception e)
                        {
                            // Any parse failure, such as "98x6" or a value beyond Int32, becomes
                            // the same generic message, and the inner exception is not attached.
                            throw new Exception("Invalid bridge server port specified");
                        }
                    }

                    // Unlike the other keys, the "server" table is required: its node list
                    // replaces _servers, and an empty result is rejected.
                    _servers = GetServer(properties);
                    if (_servers == null || _servers.Count == 0)
                        throw new Exception("No bridge server node specified");
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }

        internal string BridgeId { get { return _bridgeId; } }

        /// <summary>
        /// Start the client manager after initialization. 
        /// </summary>
        public void Start()
        {
            try
            {
                // Hands over everything gathered by Initialize; calling Start before Initialize
                // leaves the broker with no id, the default port and an empty server table.
                _broker.StartServices(this._bridgeId, this._servers, this._port, this.ServerMapping);
                this._isStarted = _broker.IsConnected;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Stop the client manager.
        /// </summary>
        private void Stop()
        {
            try
            {
                // Cleared before the broker is stopped, so IsStarted reads false even if
                // StopServices throws.
                this._isStarted = false;
                _broker.StopServices();

                if (_heartBeatThread != null)
                {
                    // Interrupt raises ThreadInterruptedException in the thread once it blocks,
                    // and its loop treats that as the signal to exit; clearing the field lets
                    // OnHeartBeatReceived start a new thread later.
                    _heartBeatThread.Interrupt();
                    _heartBeatThread = null;
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Restart the client manager.
        /// </summary>
        public void Restart()
        {
            try
            {
                // Stop runs first, so the heartbeat thread and broker services are torn down
                // before Start reconnects with the same settings.
                Stop();
                Start();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool IsConnected
        {
            // False when no broker exists; otherwise the broker's live connection state, unlike
            // IsStarted, which is refreshed only by Start and Stop.
            get { return _broker != null && _broker.IsConnected; }
        }

        /// <summary>
        /// Returns at once; the retry loop runs on a thread-pool thread, and the callback fires
        /// there once the broker connects.
        /// </summary>
        public void EstablishConnection(int[] retryInterval, ConnectionEstablishedCallback callback)
        {
            WaitCallback thWorker = new WaitCallback(ReconnectWithBridgeServer);
            // Order matters here: ReconnectWithBridgeServer reads the intervals from slot 0 and
            // the callback from slot 1.
            object[] paramsList = new object[2];
            paramsList[0] = retryInterval;
            paramsList[1] = callback;
            System.Threading.ThreadPool.QueueUserWorkItem(thWorker, paramsList);
        }

        public void EstablishConnection(bool waitForConnection)
        {
            // Unlike the overload above, this runs on the caller's thread and leaves server choice
            // and waiting to the broker.
            this._broker.TryNextServer(waitForConnection);
        }

        /// <summary>
        /// Retries Connect with no upper limit, sleeping between tries for intervals in
        /// milliseconds taken in turn from retryInterval; it expects at least one interval.
        /// </summary>
        private void ReconnectWithBridgeServer(object info)
        {
            object[] paramsList = info as object[];
            int[] retryInterval = (int[])paramsList[0];
            ConnectionEstablishedCallback callback = (ConnectionEstablishedCallback)paramsList[1];

            bool established = false;
            int reconnectCount = 0;
            do
            {
                string connString;
                established = _broker.Connect(out connString);
                if (!established)
                {
                    // Wraps the index around: with {1000, 5000}, successive failures sleep 1000,
                    // 5000, 1000, 5000 and so on until Connect succeeds.
                    if (reconnectCount >= retryInterval.Length)
                        reconnectCount = 0;
                    Thread.Sleep(retryInterval[reconnectCount]);
                    reconnectCount++;
                }
            } while (!established);

            // Runs only after a successful connection; connString is not used.
            callback();
        }

        /// <summary>
        /// Obtain the state transfer status information.
        /// </summary>
        /// <returns>StataTransferInfo</returns>
        public StateTransferInfo GetStateTansferInfo()
        {
            StateTransferInfo transferInfo = null;
            GetStateTranferInfoCommand cmd = new GetStateTranferInfoCommand();

            // The reply is read from cmd.Response right after SendCommand returns, and
            // ParseResponse is called before any of its fields are used.
            _broker.SendCommand(cmd);
            CommandResponse resp = cmd.Response;
            resp.ParseResponse();

            // A typed result in the parsed response wins; the raw Value bytes are only a fallback.
            if (resp.StateTransferInfo != null)
                return resp.StateTransferInfo;

            byte[] rb = resp.Value;

            if (rb != null)
                transferInfo = CompactBinaryFormatter.FromByteBuffer(rb, null, null) as StateTransferInfo;

            return transferInfo;
        }

        /// <summary>
        /// Obtain the replicator status information.
        /// </summary>
        /// <returns>ReplicatorStatusInfo</returns>
        public ReplicatorStatusInfo GetReplicatorStatusInfo()
        {
            ReplicatorStatusInfo replicatorStatusInfo = null;
            // The request is scoped to this cache by CacheNameWithAlias, so set that property
            // first; otherwise the request carries null.
            GetReplicatorStatusInfoCommand cmd = new GetReplicatorStatusInfoCommand(this.CacheNameWithAlias);

            _broker.SendCommand(cmd);
            CommandResponse resp = cmd.Response;
            resp.ParseResponse();

            // Uses the same typed-then-bytes fallback as GetStateTansferInfo.
            if (resp.ReplicatorStatusInfo != null)
                return resp.ReplicatorStatusInfo;

            byte[] rb = resp.Value;

            if (rb != null)
                replicatorStatusInfo = CompactBinaryFormatter.FromByteBuffer(rb, null, null) as ReplicatorStatusInfo;

            return replicatorStatusInfo;
        }

        /// <summary>
        /// Signal the bridge that end of state transfer
        /// </summary>
        public void SignalEndOfStateTransfer()
        {

            SignlEndOfStateTransferCommand cmd = new SignlEndOfStateTransferCommand();

            // Nothing is returned, but ParseResponse still runs, so the reply is processed before
            // the method returns.
            _broker.SendCommand(cmd);
            cmd.Response.ParseResponse();
        }

        /// <summary>
        /// Get list of transferable keys
        /// </summary>
        /// <returns >IList or null </returns>
        public ArrayList GetTansferableKeyList()
        {
            ArrayList keyList = null;
            GetTransferableKeyListCommand cmd = new GetTransferableKeyListCommand();

            _broker.SendCommand(cmd);
            CommandResponse resp = cmd.Response;
            resp.ParseResponse();

            // Uses the same typed-then-bytes fallback; a null return means the bridge sent neither
            // a typed list nor an ArrayList payload.
            if (resp.KeyList != null)
                return resp.KeyList;

            byte[] rb = resp.Value;
            if (rb != null)
                keyList = CompactBinaryFormatter.FromByteBuffer(rb, null, null) as ArrayList;

            return keyList;
        }

        /// <summary>
        /// Send keys to be transfer
        /// </summary>
        /// <param name="keyList">List of keys</param>
        public void SendTansferableKeyList(ArrayList keyList)
        {
            // A null list sends nothing, but an empty list is still sent.
            if (keyList != null)
            {
                SetTranferableKeysListCommand cmd;

                // Bridges on a protocol version below 5380 get the list pre-serialized with
                // CompactBinaryFormatter; for example, 5370 takes the byte path, while 5380 sends
                // the ArrayList itself.
                if (this._broker.BridgeProtocolVersion < 5380)
                    cmd = new SetTranferableKeysListCommand(CompactBinaryFormatter.ToByteBuffer(keyList, null));
                else
                    cmd = new SetTranferableKeysListCommand(keyList);

                _broker.SendCommand(cmd);
                cmd.Response.ParseResponse();
            }
        }

        public HashVector HybridBulk(object[] operations)
        {
            // Null is rejected, while an empty array returns null without contacting the bridge.
            if (operations == null)
                throw new ArgumentNullException("operations");

            HashVector retVal = null;

            if (operations.Length > 0)
            {

                // The whole operations array is serialized into one payload, so all the operations
                // travel in a single command.
                HybridBulkCommand cmd = new HybridBulkCommand(CompactBinaryFormatter.ToByteBuffer(operations, null));

                _broker.SendCommand(cmd);
                CommandResponse resp = cmd.Response;

                resp.ParseResponse();

                byte[] rb = resp.Value;
                // A null result means either no reply bytes or a payload that is not a HashVector.
                if (rb != null)
                    retVal = CompactBinaryFormatter.FromByteBuffer(rb, null, null) as HashVector;

                return retVal;
            }
            return retVal;
        }

        /// <summary>
        /// Check if bridge has space available or not for further operations
        /// </summary>
        /// <returns></returns>
        public bool IsSpaceAvailableInBridge()
        {
            BridgePollForResumingReplication cmd = new BridgePollForResumingReplication();

            _broker.SendCommand(cmd);

            CommandResponse resp = cmd.Response;
            resp.ParseResponse();

            // True when the bridge reports that it can take replication again.
            return resp.CanResumeReplication;
        }

        public void OnHeartBeatReceived()
        {
            // The timestamp is taken before the lock, so waiting on the lock does not delay the
            // recorded time.
            DateTime currentTime = DateTime.Now;

            lock (_heartBeatQueue)
            {
                // Checked under the lock so that concurrent heartbeats start only one thread; it
                // runs in the background so it does not keep the process alive.
                if (_heartBeatThread == null)
                {
                    _heartBeatThread =
                       new Thread(new ThreadStart(SendHeartBeatreceivedCommand));
                    _heartBeatThread.IsBackground = true;
                    _heartBeatThread.Name = "BridgeClient.SendHeartBeatreceivedCommand()";
                    _heartBeatThread.Start();
                }
            }
            // Enqueued outside the lock, where the thread may already be running and consuming.
            _heartBeatQueue.add(currentTime);
        }

        /// <summary>
        /// Dequeues heartbeats one at a time and answers each with a
        /// BridgeHeartBeatReceivedCommand, subject to the 30-second filter below.
        /// </summary>
        private void SendHeartBeatreceivedCommand()
        {
            try
            {
                // Null until the first reply, so the first dequeued heartbeat skips the filter and
                // is always answered.
                DateTime? previousHeartBeat = null;
                while (true)
                {
                    try
                    {
                        DateTime receievedHeartBeat = DateTime.Now;
                        DateTime requiredHeartBeat = (DateTime)_heartBeatQueue.remove();

                        if (previousHeartBeat != null)
                        {
                            // This measures the time since the last reply this thread sent, not
                            // since the dequeued heartbeat. For example, a reply sent 10 seconds
                            // ago gives 10000, which is inside (0, 30000) milliseconds, so the heartbeat
                            // is dropped without a reply. TotalMilliseconds is compared against 30000,
                            // so the window is 30000 milliseconds.
                            TimeSpan timeSpan = DateTime.Now - (DateTime)previousHeartBeat;
                            //Filter heartbeats
                            if (timeSpan.TotalMilliseconds > 0 && timeSpan.TotalMilliseconds < 30000)
                                continue;
                        }

                        BridgeHeartBeatReceivedCommand cmd = new BridgeHeartBeatReceivedCommand();

                        _broker.SendCommand(cmd);
                        cmd.Response.ParseResponse();
                        // Recorded only after a reply succeeds, so a failed send keeps the earlier
                        // time and the next heartbeat is judged against it.
                        previousHeartBeat = DateTime.Now;

                        if (this._ncacheLog != null && this._ncacheLog.IsInfoEnabled) this._ncacheLog.Info("BridgeClientManager.SendHeartbeat", "sending heart beat response to bridge");

                    }
                    catch (ThreadAbortException e)
                    {
                        // Abort or interrupt, as raised through Stop, ends the loop; any other
                        // error is logged and the loop goes on serving the queue.
                        break;
                    }
                    catch (ThreadInterruptedException e)
                    {
                        break;
                    }
                    catch (Exception e)
                    {
                        if (this._ncacheLog != null && this._ncacheLog.IsErrorEnabled) this._ncacheLog.Error("BridgeClientManager.SendHeartbeat", e.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        #region / --- IDisposable --- /
        public void Dispose()
        {
            // Disposal is just Stop: broker services are halted and the heartbeat thread is
            // interrupted.
            Stop();

        }
        #endregion

        /// <summary>
        /// Snapshots the invocation list and walks it in reverse, starting each handler on its own
        /// task so a slow subscriber does not hold up the caller or the others.
        /// </summary>
        public void OnQueueFull()
        {
            if (_queueFullEvent != null)
            {
                Delegate[] invkList = _queueFullEvent.GetInvocationList();
                for (int i = invkList.Length - 1; i >= 0; i--)
                {
                    QueueFullCallback callback =
                       (QueueFullCallback)invkList[i];
                    try
                    {
                        new TaskFactory().StartNew(() => callback.Invoke());
                    }
                    catch (SocketException se)
                    {
                        // A SocketException while starting the task unsubscribes that handler;
                        // other exceptions are swallowed so the remaining handlers still get
                        // started.
                        _queueFullEvent -= callback;
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Completes an asynchronous invocation whose AsyncState carries the callback; EndInvoke
        /// rethrows the handler's exception, and a SocketException removes that subscriber.
        /// </summary>
        internal void QueueFullAsyncCallbackHandler(IAsyncResult ar)
        {
            QueueFullCallback cbk = (QueueFullCallback)ar.AsyncState;
            try
            {
                cbk.EndInvoke(ar);
            }
            catch (SocketException e)
            {
                QueueFullCallback queueFullEventLocal = _queueFullEvent;
                lock (queueFullEventLocal)
                {
                    _queueFullEvent -= cbk;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Same reverse, one-task-per-handler fan-out as OnQueueFull, used for the start of state
        /// transfer.
        /// </summary>
        public void OnStartStateTransfer()
        {
            if (_startStateTransferEvent != null)
            {
                Delegate[] invkList = _startStateTransferEvent.GetInvocationList();
                for (int i = invkList.Length - 1; i >= 0; i--)
                {
                    StartStateTransferCallBack callback =
                       (StartStateTransferCallBack)invkList[i];
                    try
                    {
                        new TaskFactory().StartNew(() => callback.Invoke());
                    }
                    catch (SocketException se)
                    {
                        _startStateTransferEvent -= callback;
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same completion pattern as QueueFullAsyncCallbackHandler, applied to state-transfer
        /// subscribers.
        /// </summary>
        internal void StartStateTransferAsyncCallbackHandler(IAsyncResult ar)
        {
            StartStateTransferCallBack callback = (StartStateTransferCallBack)ar.AsyncState;
            try
            {
                callback.EndInvoke(ar);
            }
            catch (SocketException e)
            {
                StartStateTransferCallBack startStateTransferEventLocal = _startStateTransferEvent;
                lock (startStateTransferEventLocal)
                {
                    _startStateTransferEvent -= callback;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Same fan-out as OnQueueFull, notifying subscribers that the bridge has become
        /// functional.
        /// </summary>
        public void OnBridgeFunctional()
        {
            if (_bridgeFunctionalEvent != null)
            {
                Delegate[] invkList = _bridgeFunctionalEvent.GetInvocationList();
                for (int i = invkList.Length - 1; i >= 0; i--)
                {
                    BridgeFunctionalCallback callback =
                       (BridgeFunctionalCallback)invkList[i];
                    try
                    {
                        new TaskFactory().StartNew(() => callback.Invoke());
                    }
                    catch (SocketException se)
                    {
                        _bridgeFunctionalEvent -= callback;
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same completion pattern as QueueFullAsyncCallbackHandler, applied to bridge-functional
        /// subscribers.
        /// </summary>
        internal void BridgeFunctionalAsynAsyncCallbackHandler(IAsyncResult ar)
        {
            BridgeFunctionalCallback cbk = (BridgeFunctionalCallback)ar.AsyncState;
            try
            {
                cbk.EndInvoke(ar);
            }
            catch (SocketException e)
            {
                BridgeFunctionalCallback bridgeFunctionalEventLocal = _bridgeFunctionalEvent;
                lock (bridgeFunctionalEventLocal)
                {
                    _bridgeFunctionalEvent -= cbk;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Same fan-out as OnQueueFull, notifying subscribers that the bridge has stopped.
        /// </summary>
        public void OnBridgeStopped()
        {
            if (_bridgeStoppedEvent != null)
            {
                Delegate[] invkList = _bridgeStoppedEvent.GetInvocationList();
                for (int i = invkList.Length - 1; i >= 0; i--)
                {
                    BridgeStoppedCallBack callback =
                       (BridgeStoppedCallBack)invkList[i];
                    try
                    {
                        new TaskFactory().StartNew(() => callback.Invoke());
                    }
                    catch (SocketException se)
                    {
                        _bridgeStoppedEvent -= callback;
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same completion pattern as QueueFullAsyncCallbackHandler, applied to bridge-stopped
        /// subscribers.
        /// </summary>
        internal void BridgeStoppedAsyncCallbackHandler(IAsyncResult ar)
        {
            BridgeStoppedCallBack cbk = (BridgeStoppedCallBack)ar.AsyncState;
            try
            {
                cbk.EndInvoke(ar);
            }
            catch (SocketException e)
            {
                BridgeStoppedCallBack bridgeStoppedEventLocal = _bridgeStoppedEvent;
                lock (bridgeStoppedEventLocal)
                {
                    _bridgeStoppedEvent -= cbk;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Same fan-out as OnQueueFull; the lambda captures the role parameter, so every handler
        /// receives the same value.
        /// </summary>
        public void OnGetReplicatorStatus(BridgeReplicatorRole replicatorEventType)
        {
            if (_replicatorStatusEvent != null)
            {
                Delegate[] invkList = _replicatorStatusEvent.GetInvocationList();
                for (int i = invkList.Length - 1; i >= 0; i--)
                {
                    ReplicatorStatusCallback callback =
                       (ReplicatorStatusCallback)invkList[i];
                    try
                    {
                        new TaskFactory().StartNew(() => callback.Invoke(replicatorEventType));
                    }
                    catch (SocketException se)
                    {
                        _replicatorStatusEvent -= callback;
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same completion pattern as QueueFullAsyncCallbackHandler, applied to replicator-status
        /// subscribers.
        /// </summary>
        internal void ReplicatorStatusAsyncCallbackHandler(IAsyncResult ar)
        {
            ReplicatorStatusCallback cbk = (ReplicatorStatusCallback)ar.AsyncState;
            try
            {
                cbk.EndInvoke(ar);
            }
            catch (SocketException e)
            {
                ReplicatorStatusCallback replicatorStatusCallbackLocal = _replicatorStatusEvent;
                lock (replicatorStatusCallbackLocal)
                {
                    _replicatorStatusEvent -= cbk;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Same fan-out as OnQueueFull, forwarding the event type that each task's lambda captured.
        /// </summary>
        public void OnBridgeToCacheEvent(BridgeToCacheEventType bridgeToCacheEventType)
        {
            if (_bridgeToCacheEvent != null)
            {
                Delegate[] invkList = _bridgeToCacheEvent.GetInvocationList();
                for (int i = invkList.Length - 1; i >= 0; i--)
                {
                    BridgeToCacheEventCallBack callback =
                       (BridgeToCacheEventCallBack)invkList[i];
                    try
                    {
                        new TaskFactory().StartNew(() => callback.Invoke(bridgeToCacheEventType));
                    }
                    catch (SocketException se)
                    {
                        _bridgeToCacheEvent -= callback;
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same completion pattern as QueueFullAsyncCallbackHandler, applied to bridge-to-cache
        /// subscribers.
        /// </summary>
        internal void BridgeToCacheEventAsyncCallbackHandler(IAsyncResult ar)
        {
            BridgeToCacheEventCallBack cbk = (BridgeToCacheEventCallBack)ar.AsyncState;
            try
            {
                cbk.EndInvoke(ar);
            }
            catch (SocketException e)
            {
                BridgeToCacheEventCallBack bridgeToCacheEventLocal = _bridgeToCacheEvent;
                lock (bridgeToCacheEventLocal)
                {
                    _bridgeToCacheEvent -= cbk;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Adds servers to an existing broker; each host goes in with the port currently held in
        /// _port, and _servers itself is left unchanged.
        /// </summary>
        internal void AddServers(Hashtable properties)
        {
            if (_broker != null)
            {
                foreach (KeyValuePair<string,bool> entry in GetServer(properties))
                    _broker.AddServer(entry.Key, _port);
            }
        }

        /// <summary>
        /// Reads the "server" table, keyed by host, where each value is itself a Hashtable; its
        /// "is-load-balancer" entry becomes the flag, and a missing entry converts to false.
        /// </summary>
        private Dictionary<string,bool> GetServer(Hashtable properties)
        {
            Hashtable servers = properties["server"] as Hashtable;
            Dictionary<string,bool> serversList = new Dictionary<string, bool>();
            // Expects properties to hold a "server" Hashtable; the foreach needs it to be present.
            foreach (DictionaryEntry server in servers)
            {
                bool isLoadBalancer = Convert.ToBoolean(((Hashtable)server.Value)["is-load-balancer"]);
                serversList.Add(server.Key.ToString(), isLoadBalancer);
            }

            return serversList;
        }

    }
}
