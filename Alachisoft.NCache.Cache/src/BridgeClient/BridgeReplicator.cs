using System;
using System.Text;
using System.Threading;
using System.Collections;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Runtime.Exceptions;
using System.Collections.Generic;
using Alachisoft.NCache.BridgeClient.Communication;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
#if !CLIENT
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Util;
#endif

#if CLIENT
using Alachisoft.NCache.Caching.OLDAPIs;
#endif
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Bridging.Queues;
namespace Alachisoft.NCache.BridgeClient
{
	internal sealed class BridgeReplicator : IDisposable, Alachisoft.NCache.Common.ISizableIndex, Alachisoft.NCache.Caching.IGRShutDown
	{
		private const byte FUNCTIONAL = 0x01;
		private const byte NONFUNCTIONAL = 0x02;

		internal const byte PASSIVE = 0x01;
		internal const byte ACTIVE = 0x02;

		private const int REPLICA_STOPPED_ERROR = 35001;

		private BridgeClientManager _clientMgr;
		private Alachisoft.NCache.Caching.Topologies.Clustered.OptimizedQueue _queue;
		private Queue<Common.DataStructures.BridgeOperation> _failedOperations;

		private string _bridgeId;
		private int _bulkOpSizeThreshhold;
		private int _bulkOpFailureRetryThreshhold;
		private int _syncDelayInterval;

		private Alachisoft.NCache.Caching.Topologies.CacheBase _cache;
		private Alachisoft.NCache.Caching.Statistics.StatisticCounter _statsCollector;
		private Alachisoft.NCache.Common.Logger.ILogger _ncacheLog;
		private System.Threading.ReaderWriterLock _rwLock;

		private Thread _thread;

		private object _wait_mutex;
		private object _connection_mutex;

		private bool _isInitialized;
		private int[] _connectionRetryInterval;

		private StateTransferManager _stateTransferManager;
		private object _stateTransferMutex;

		private long _uniqueKeyNumber;

		private Latch _statusLatch;
		private Common.Stats.UTCBasedHPClock _utcBasedHPClock;

		private string _cacheNameWithAlias;
		private string _bridgeSrcCacheId;
		private bool _isStartReplication = false;
		private object _sync_mutex;
		private bool _isCoordinator;
		private Latch _shutdownStatusLatch;
		private Latch _replicatorStatus;
		private string _environment;
		private Dictionary<string, Common.Logger.InMemoryLogger> _inMemoryLoggers;
		private Alachisoft.NCache.Caching.CacheRuntimeContext _cacheRuntimeContext;
		private int _bridgeSizeCheckingInterval = Alachisoft.NCache.Common.Util.ServiceConfiguration.QueueSizeCheckingInterval;

		private ILogger NCacheLog => _ncacheLog;

		/// <summary>The replicator of the cache the context runs: its queue, clock, latches and locks.</summary>
		internal BridgeReplicator(Alachisoft.NCache.Caching.CacheRuntimeContext context)
		{
			_cacheRuntimeContext = context;
			_ncacheLog = context.NCacheLog;
			_queue = new Alachisoft.NCache.Caching.Topologies.Clustered.OptimizedQueue();
			_failedOperations = new Queue<Common.DataStructures.BridgeOperation>();
			_utcBasedHPClock = new Common.Stats.UTCBasedHPClock();
			_rwLock = new System.Threading.ReaderWriterLock();
			_wait_mutex = new object();
			_connection_mutex = new object();
			_stateTransferMutex = new object();
			_sync_mutex = new object();
			_statusLatch = new Latch(NONFUNCTIONAL);
			_shutdownStatusLatch = new Latch(BridgeRemoval.SHUTDOWN_IDLE);
			_replicatorStatus = new Latch(ACTIVE);
			_inMemoryLoggers = new Dictionary<string, Common.Logger.InMemoryLogger>();
			_connectionRetryInterval = new int[] { 1000, 5000 };
			_bulkOpSizeThreshhold = 512000;
			_syncDelayInterval = 500;
			_bulkOpFailureRetryThreshhold = Common.Util.ServiceConfiguration.BridgeOperationFailureRetries;
		}

		public Alachisoft.NCache.Caching.Topologies.CacheBase SourceCache
		{
			get { return _cache; }
			set { _cache = value; }
		}

		public Common.Stats.UTCBasedHPClock UTCBasedHPClock
		{
			get { return _utcBasedHPClock; }
		}

		public Latch ReplicatorStatus
		{
			get { return _replicatorStatus; }
			set { _replicatorStatus = value; }
		}

		public bool IsStartReplication
		{
			get
			{
				return _isStartReplication;
			}
			set
			{
				lock (_sync_mutex)
				{
					_isStartReplication = value;
				}
			}
		}

		public bool IsCoordinator
		{
			get { return _isCoordinator; }
			set
			{
				_isCoordinator = value;
			}
		}

		public bool IsRunning
		{
			get { return (_thread != null); }
		}

		public long IndexInMemorySize
		{
			get { return _queue.Size; }
		}

		private Thread _checkForSpaceInBridge;
		private bool _isBridgeSizeCheckingThreadActive = false;

		private void Run()
		{
			int operationQueueSize = 0;
			System.Collections.ArrayList operationList = new System.Collections.ArrayList();
			System.DateTime startTime;
			int timeToSleep;
			TimeSpan ts;

			long replicatorTaskDelay = 0;
			long totalOperationsExecuted = 0;
			int reInitCounter = 0;

			ResetPerfStats();

			try
			{
				NCacheLog?.CriticalInfo("BridgeReplicator.Run", "replication interval is " + _syncDelayInterval + " msec; bulk operation size is " + _bulkOpSizeThreshhold + " bytes");

				while (_queue != null)
				{
					try
					{
						if (!_clientMgr.IsStarted)
						{
							if (!StartClientManager())
							{
#region [ Shutdown Handling ]

								if (_queue.Count == 0 && _shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS))
								{
									_shutdownStatusLatch.SetStatusBit(Common.Stats.BridgeRemoval.SHUTDOWN_COMPLETED, Common.Stats.BridgeRemoval.SHUTDOWN_INPROGRESS);
									return;
								}
#endregion [ Shutdown Handling ]
								if (!_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS))
								{
									if (reInitCounter >= _connectionRetryInterval.Length)
										reInitCounter = 0;

									Thread.Sleep(_connectionRetryInterval[reInitCounter]);
									reInitCounter++;
									continue;
								}
							}
						}

						startTime = System.DateTime.Now;
						replicatorTaskDelay = 0;

						do
						{
							Common.DataStructures.IOptimizedQueueOperation optimizedQueueOperation = Dequeue();
							if (optimizedQueueOperation != null)
							{
								operationQueueSize += optimizedQueueOperation.Size;
								operationList.Add(optimizedQueueOperation);
							}
							else
							{
								if (operationList.Count == 0)
								{
									#region [Shutdown Handling]

									if (_queue.Count == 0 && _shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS))
									{
										//Shutdown Completed
										_shutdownStatusLatch.SetStatusBit(BridgeRemoval.SHUTDOWN_COMPLETED, BridgeRemoval.SHUTDOWN_INPROGRESS);
										return;
									}
									#endregion [Shutdown Handling]

									lock (_wait_mutex)
									{
										if (_queue.Count == 0)
											System.Threading.Monitor.Wait(_wait_mutex);
									}
								}
								else
								{
									ts = (System.DateTime.Now - startTime);
									replicatorTaskDelay = (long)ts.TotalMilliseconds;
									timeToSleep = (int)(_syncDelayInterval - replicatorTaskDelay);

									if (!_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS) && timeToSleep > 0)
									{
										lock (_wait_mutex)
										{
											System.Threading.Monitor.Wait(_wait_mutex, timeToSleep);
										}
									}
								}
							}

							ts = (System.DateTime.Now - startTime);
							replicatorTaskDelay = (long)ts.TotalMilliseconds;
						}
						while (operationQueueSize <= _bulkOpSizeThreshhold && replicatorTaskDelay < _syncDelayInterval);

						if (_replicatorStatus.AreAllBitsSet(BridgeReplicator.ACTIVE) && operationList.Count > 0)
						{
							bool IsClearInArray = false;
							totalOperationsExecuted += operationList.Count;

							if (_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS))
							{
								SendBridgeOperationsToNextCoordinator(operationList);
							}
							else
							{
								var failedOperations = DoBridgeOperation(GetBridgeOperationArray(operationList, out IsClearInArray), IsClearInArray);
								if (failedOperations != null)
								{
									OnQueueFull();
									foreach (System.Collections.DictionaryEntry item in failedOperations)
									{
										_failedOperations.Enqueue(item.Key as Common.DataStructures.BridgeOperation);
									}
									operationQueueSize = 0;
									operationList.Clear();
									throw new Exception("Bridge replicator queue does not have enough space to perform replication.");
								}
							}
						}

						operationQueueSize = 0;
						operationList.Clear();
					}
					catch (ThreadAbortException) { throw; }
					catch (ThreadInterruptedException) { throw; }
					catch (Runtime.Exceptions.OperationFailedException ex)
					{

						if (ex.Message.Contains("Shutdown is started"))
						{
							SendBridgeOperationsToNextCoordinator(operationList);
						}
						continue;
					}
					catch (Exception exp)
					{
						NCacheLog.Error("BridgeReplicator.Run", exp.ToString());
					}
				}
			}
			catch (ThreadAbortException)
			{
				if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeReplicator.Run", "bridge replicator stopped");
			}
			catch (ThreadInterruptedException)
			{
				if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeReplicator.Run", "bridge replicator stopped");
			}
			catch (Exception exception)
			{
				NCacheLog.Error("BridgeReplicator.Run", "bridge replicator stopped. Error" + exception.ToString());
			}

			NCacheLog.Error("BridgeReplicator.Run", "exiting thread");
		}

		#region	/                 --- Shutdown Handling ---           /

		public void WindUpTask()
		{
			NCacheLog.CriticalInfo("AsyncBridgeReplicator", "WindUp Task Started.");
			if (_queue != null)
			{
				NCacheLog.CriticalInfo("AsyncBridgeReplicator", $"Async Bridge Replicator Queue Count: {_queue.Count}");
			}

			_syncDelayInterval = 0;
			Array.Clear(_connectionRetryInterval, 0, _connectionRetryInterval.Length);
			_shutdownStatusLatch.SetStatusBit(Common.Stats.BridgeRemoval.SHUTDOWN_INPROGRESS, Common.Stats.BridgeRemoval.SHUTDOWN_IDLE);

			lock (_wait_mutex)
			{
				System.Threading.Monitor.PulseAll(_wait_mutex);
			}

			lock (_connection_mutex)
			{
				System.Threading.Monitor.PulseAll(_connection_mutex);
			}

			if (_stateTransferManager != null)
			{
				NCacheLog.CriticalInfo("AsyncBridgeReplicator", "State Transfer task is Stopped.");
				_stateTransferManager.Stop();
			}

			NCacheLog.CriticalInfo("AsyncBridgeReplicator", "WindUp Task Ended.");
		}

		public void WaitForShutDown(long interval)
		{
			NCacheLog.CriticalInfo("AsyncBridgeReplicator", "Waiting for shutdown task completion.");

			_shutdownStatusLatch.WaitForAny(Common.Stats.BridgeRemoval.SHUTDOWN_COMPLETED, interval * 1000);
			if (_queue != null && _queue.Count > 0)
			{
				NCacheLog.CriticalInfo("AsyncBridgeReplicator", $"Remaining Async Bridge Replicator operations: {_queue.Count}");
			}
			NCacheLog.CriticalInfo("AsyncBridgeReplicator", "Shutdown task completed.");
		}
		#endregion

		internal void Initialize(Hashtable properties)
		{
			try
			{
				if (properties == null)
				{
					throw new Runtime.Exceptions.ConfigurationException("Bridge configuration can not be null");
				}

				_bridgeId = properties["id"] as string;
				_environment = properties["environment"] as string;

				/* client manager should be initialized only once */
				if (_clientMgr == null)
				{
					_clientMgr = new BridgeClientManager(NCacheLog, new BridgeReplicatorInitializedCallback(OnReplicatorInitialized), new OnReconnectedWithBridge(OnReconnectedToBridge));
				}

				_clientMgr.Initialize(properties);

				_clientMgr.BridgeFunctionalEvent += new BridgeFunctionalCallback(OnBridgeBecomeFunctional);

				_clientMgr.QueueFullEvent += new QueueFullCallback(OnQueueFull);

				_clientMgr.StartStateTransferEvent += new StartStateTransferCallBack(OnStartStateTransfer);

				_clientMgr.BridgeStoppedEvent += new BridgeStoppedCallBack(OnBridgeStopped);

				_clientMgr.ReplicatorStatusEvent += new ReplicatorStatusCallback(OnGetReplicatorStatus);

				_clientMgr.BridgeToCacheEvent += new BridgeToCacheEventCallBack(OnBridgeToCacheEvent);
			}
			catch (Exception e)
			{
				NCacheLog.Error("BridgeReplicator.Initialize", e.ToString());
				throw;
			}
		}

		private void OnQueueFull()
		{
			if (_statusLatch.IsAnyBitsSet(FUNCTIONAL))
			{
				_statusLatch.SetStatusBit(NONFUNCTIONAL, FUNCTIONAL);
				LogChangeInReplicatorStatus("BridgeReplicator.OnQueueFull");

				CreateThreadForPeriodicallyCheckingSpace();
			}
		}

		private void OnStartStateTransfer()
		{
			if (_stateTransferManager == null)
				StartStateTransfer();
			else
				RestartStateTransfer();
		}

		private void OnBridgeStopped()
		{
			try
			{
				lock (_sync_mutex)
				{
					_isStartReplication = false;
				}

				lock (_wait_mutex)
				{
					System.Threading.Monitor.PulseAll(_wait_mutex);
				}
			}
			catch (Exception e)
			{
				NCacheLog.CriticalInfo("BridgeReplicator.OnBridgeStopped", e.ToString());
			}
		}

		/// <summary>
		/// It marks the queue to functional state if queue is nonfunctional.
		/// </summary>
		private void OnBridgeBecomeFunctional()
		{
			if (_statusLatch.IsAnyBitsSet(NONFUNCTIONAL))
			{
				_statusLatch.SetStatusBit(FUNCTIONAL, NONFUNCTIONAL);
				LogChangeInReplicatorStatus("BridgeReplicator.OnBridgeFunctional");
			}
		}

		private void OnGetReplicatorStatus(BridgeReplicatorRole bridgeReplicatorRoleEvent)
		{
			byte idleStatus = _replicatorStatus.IsAnyBitsSet(ACTIVE) ? ACTIVE : PASSIVE;
			switch (bridgeReplicatorRoleEvent)
			{
				case BridgeReplicatorRole.Passive:
					idleStatus = PASSIVE;
					break;

				case BridgeReplicatorRole.Active:
					idleStatus = ACTIVE;
					break;
			}

			Common.DataStructures.ReplicatorStatusInfo status = new Common.DataStructures.ReplicatorStatusInfo();
			status.IsActive = (idleStatus == ACTIVE);

			SetReplicatorStatus(status);
		}

		private void OnBridgeToCacheEvent(Common.Enum.BridgeToCacheEventType bridgeToCacheEventType)
		{
			switch (bridgeToCacheEventType)
			{
				case Common.Enum.BridgeToCacheEventType.CacheRemoval:
					StopStateTransfer();
					NCacheLog?.CriticalInfo("BridgeReplicator", "State transfer to bridge has been stopped because target cache has been removed from bridge.");
					break;
			}
		}

		#region /         --- State Transfer ---           /

		/// <summary>
		/// Start Bridge Manager's state transfer
		/// </summary>
		public void StartStateTransfer()
		{
			lock (_stateTransferMutex)
			{
				if (_stateTransferManager == null)
				{
					_stateTransferManager = new StateTransferManager(this, _cache, NCacheLog);
					_stateTransferManager.Start();
				}
			}
		}

		public void RestartStateTransfer()
		{
			lock (_stateTransferMutex)
			{
				if (_stateTransferManager != null)
				{
					bool restart = true;
					if (_stateTransferManager.IsAlive && !_stateTransferManager.HasInitiatedStateTransfer)
						restart = false;

					if (restart)
					{
						StopStateTransfer();
						_stateTransferManager = null;
						StartStateTransfer();
					}
				}
			}
		}

		public void StopStateTransfer()
		{
			lock (_stateTransferMutex)
			{
				if (_stateTransferManager != null)
				{
					_stateTransferManager.Stop();
				}
			}
		}
		#endregion

		private bool StartClientManager()
		{
			Common.DataStructures.ReplicatorStatusInfo replicatorStatusInfo = null;
			bool isClientMgrStarted = false;

			try
			{
				if (_clientMgr != null)
				{
					if (string.IsNullOrEmpty(_clientMgr.SrcCacheUniqueID))
						_clientMgr.SrcCacheUniqueID = _bridgeSrcCacheId;

					if (string.IsNullOrEmpty(_clientMgr.CacheNameWithAlias))
						_clientMgr.CacheNameWithAlias = _cacheNameWithAlias;

					_clientMgr.Start();

					isClientMgrStarted = _clientMgr.IsStarted;

					if (isClientMgrStarted)
					{
						if (NCacheLog != null)
							NCacheLog.CriticalInfo("BridgeReplicator.StartClientManager", "connected to bridge: " + _clientMgr.BridgeId + " successfully.");
					}
				}

				if (isClientMgrStarted)
					replicatorStatusInfo = GetReplicatorStatusFromBridge();
			}
			catch (Exception)
			{
			}

			_isInitialized = isClientMgrStarted;

			if (_isInitialized)
			{
				if (_statusLatch.IsAnyBitsSet(NONFUNCTIONAL))
				{
					_statusLatch.SetStatusBit(FUNCTIONAL, NONFUNCTIONAL);
					LogChangeInReplicatorStatus("BridgeReplicator.StartClientManager");
				}

				SetReplicatorStatus(replicatorStatusInfo);
			}

			return isClientMgrStarted;
		}

		private void OnReconnectedToBridge()
		{
			try
			{
				Common.DataStructures.ReplicatorStatusInfo status = GetReplicatorStatusFromBridge();
				if (status != null)
					SetReplicatorStatus(status);

				Common.DataStructures.StateTransferInfo info = GetStateTransferInfo();
				if (info != null && _stateTransferManager != null)
				{
					if (info.Status == Common.DataStructures.StateTransferStatus.Transferring)
					{
						lock (_stateTransferMutex)
						{
							if (_stateTransferManager.IsAlive)
							{
								_stateTransferManager.Stop();

								if (NCacheLog != null) NCacheLog.CriticalInfo("BridgeReplicator.OnReconnectedToBridge", "Bridge state transfer interrupted.");
							}
						}
					}
				}
			}
			catch (Exception)
			{ }
		}

		private Common.DataStructures.ReplicatorStatusInfo GetReplicatorStatusFromBridge()
		{
			int count = 0;
			Common.DataStructures.ReplicatorStatusInfo replicatorStatus = null;
			while (count <= _bulkOpFailureRetryThreshhold)
			{
				try
				{
					count++;

					if (_clientMgr != null)
					{
						replicatorStatus = _clientMgr.GetReplicatorStatusInfo();
					}

					break;
				}
				catch (ConnectionLostException)
				{
					NCacheLog.Error("BridgeReplicator.ReplicatorStatusInfo", "connection with bridge lost");
					System.Threading.Thread.Sleep(1000);

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
				catch (Exception e)
				{
					NCacheLog.Error("BridgeReplicator.ReplicatorStatusInfo", e.ToString());

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
			}
			return replicatorStatus;
		}

		private void SetReplicatorStatus(Common.DataStructures.ReplicatorStatusInfo replicatorStatusInfo)
		{
			bool changed = false;
			if (replicatorStatusInfo != null)
			{
				if (replicatorStatusInfo.IsActive)
				{
					if (_replicatorStatus.IsAnyBitsSet(BridgeReplicator.PASSIVE))
					{
						if (_ncacheLog != null)
							_ncacheLog.CriticalInfo("BridgeReplicator", "cache status for bridge: " + _clientMgr.BridgeId + " is changed from passive to active");

						_replicatorStatus.SetStatusBit(BridgeReplicator.ACTIVE, BridgeReplicator.PASSIVE);
					}
				}
				else if (_replicatorStatus.IsAnyBitsSet(BridgeReplicator.ACTIVE))
				{
					if (_ncacheLog != null)
						_ncacheLog.CriticalInfo("BridgeReplicator", "cache status for bridge: " + _clientMgr.BridgeId + "  is changed from active to passive");

					changed = true;
					_replicatorStatus.SetStatusBit(BridgeReplicator.PASSIVE, BridgeReplicator.ACTIVE);
				}

				if (changed)
				{
					StopReplicationToBridge();
				}
			}
		}

		#region	/                 --- Active / Passive state handling ---           /

		private void StopReplicationToBridge()
		{
			lock (_wait_mutex)
			{
				if (_queue != null)
				{
					_queue.Clear();
					_failedOperations.Clear();
					UpdateQueueStats();
					StopStateTransfer();
				}
			}
		}
		#endregion

		#region	/                 --- Start / Stop ---           /

		public void Start()
		{
			if (_cache != null)
			{
				_bridgeSrcCacheId = _cache.BridgeSourceCacheId;
				_cacheNameWithAlias = _cache.Name + (String.IsNullOrEmpty(_environment) ? "" : "." + _environment);
			}
			if (_thread != null && _thread.IsAlive)
			{
				try
				{
					NCacheLog.Flush();
					_thread.Interrupt();
					_thread = null;
				}
				catch (Exception)
				{ }
			}
			_thread = new System.Threading.Thread(new ThreadStart(Run));
			_thread.Name = "BridgeReplicator";
			_thread.IsBackground = true;
			_thread.Start();
		}

		public void Stop()
		{
			if (_thread != null && _thread.IsAlive)
			{
				try
				{
					NCacheLog.Flush();
					_thread.Interrupt();
					_thread = null;
				}
				catch (Exception)
				{ }
			}
		}

		/// <summary>
		/// Method to be used by next coordinator actually, which is performing any Bridge operation immediately
		/// If the Bridge is down, the queue at next coordinator drop, the data will not be replicated to the Bridge and Bridge will be out-of-sync
		/// </summary>
		/// <param name="operations"></param>
		private void SendBridgeOperationsToNextCoordinator(ArrayList operations)
		{
			_cache.NotifyBridgeReplicatorOperation(operations);
		}

		#endregion

		public Common.Logger.InMemoryLogger GetLogger(string srcCache)
		{
			Common.Logger.InMemoryLogger logger = null;

			lock (_inMemoryLoggers)
			{
				if (_inMemoryLoggers.ContainsKey(srcCache))
				{
					logger = _inMemoryLoggers[srcCache];
				}
				else
				{
					logger = new Common.Logger.InMemoryLogger();
					logger.Initialize(srcCache, "To Bridge", NCacheLog);
					_inMemoryLoggers.Add(srcCache, logger);
				}
			}

			return logger;
		}

		private Common.DataStructures.BridgeOperation[] GetBridgeOperationArray(ArrayList opList, out bool isClearInList)
		{
			Common.DataStructures.BridgeOperation[] operations = null;
			isClearInList = false;

			if (opList != null && opList.Count > 0)
			{
				operations = new Common.DataStructures.BridgeOperation[opList.Count];
				for (int i = 0; i < operations.Length; i++)
				{
					operations[i] = opList[i] as Common.DataStructures.BridgeOperation;
					if (Common.Logger.DebugAnalysis.EnableDetailLogging)
					{
						GetLogger(_cacheNameWithAlias).Add(operations[i].Key, operations[i]);
					}
				}
			}

			return operations;
		}

		public void TryEstablishConnection()
		{
			if (_clientMgr != null)
			{
				lock (_connection_mutex)
				{
					_clientMgr.EstablishConnection(_connectionRetryInterval, new ConnectionEstablishedCallback(OnConnectionEstablished));

					Monitor.Wait(_connection_mutex);
				}
			}

			// Shutdown should interrupt any blocked operations waiting for connection with Bridge.
			if (_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS))
			{
				throw new Alachisoft.NCache.Runtime.Exceptions.OperationFailedException(REPLICA_STOPPED_ERROR, Common.ErrorHandling.ErrorMessages.GetErrorMessage(REPLICA_STOPPED_ERROR));
			}
		}
		/// <summary>
		/// Try esatblish connection to bridge
		/// </summary>
		/// <param name="waitForConnection"></param>
		public void TryEstablishConnection(bool waitForConnection)
		{
			if (_clientMgr != null)
			{
				_clientMgr.EstablishConnection(waitForConnection);

				if (_clientMgr.IsConnected)
					SetReplicatorStatus(GetReplicatorStatusFromBridge());
			}

			// Shutdown should interrupt any blocked operations waiting for connection with Bridge.
			if (_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS))
			{
				throw new Alachisoft.NCache.Runtime.Exceptions.OperationFailedException(REPLICA_STOPPED_ERROR, Common.ErrorHandling.ErrorMessages.GetErrorMessage(REPLICA_STOPPED_ERROR));
			}
		}

		public void OnConnectionEstablished()
		{
			lock (_connection_mutex)
			{
				Monitor.PulseAll(_connection_mutex);
			}
		}

		public void OnReplicatorInitialized(bool startReplicationToBridge)
		{
		}

		private void SerializeUserObjects(Common.DataStructures.BridgeOperation[] operations)
		{
			foreach (Common.DataStructures.BridgeOperation operation in operations)
			{
				try
				{
					switch (operation.OpCode)
					{
						case Common.DataStructures.BridgeOpCodes.Add:
						case Common.DataStructures.BridgeOpCodes.Insert:
							if (_cacheRuntimeContext != null && operation.Data != null)
							{
								Caching.CacheEntry entry = operation.Data as Caching.CacheEntry;
								if (entry != null)
								{
									BitSet bitset = entry.Flag;
									entry.Value = _cacheRuntimeContext.CacheRoot.SocketServerDataService.GetClientData(entry.Value, ref bitset, null);
									entry.Flag.Data = bitset.Data;
								}
							}
							break;
					}
				}
				catch (Exception e)
				{
					if (NCacheLog != null && NCacheLog.IsErrorEnabled)
						NCacheLog.Error(e.Message);
				}
			}
		}

		private Common.DataStructures.Clustered.HashVector DoBridgeOperation(Common.DataStructures.BridgeOperation[] operations, bool IsClearInArray)
		{
			if (_statusLatch.IsAnyBitsSet(BridgeReplicator.NONFUNCTIONAL))
			{
				CreateThreadForPeriodicallyCheckingSpace();
			}

			_statusLatch.WaitForAll(BridgeReplicator.FUNCTIONAL);

			if (_cacheRuntimeContext != null)
			{
				if (_cacheRuntimeContext.InMemoryDataFormat.Equals(DataFormat.Binary))
				{
					SerializeUserObjects(operations);
				}
			}

			int count = 0;
			/* try always for connection re establishment */
			while (count < Common.Util.ServiceConfiguration.BridgeOperationFailureRetries)
			{
				try
				{
					count++;
					if (_clientMgr != null)
					{
						//start recording Op time
						_statsCollector?.MsecPerBridgeOpBeginSample();

						var result = _clientMgr.HybridBulk(operations);

						//stop recording Op time
						if (_statsCollector != null)
						{
							_statsCollector.MsecPerBridgeOpEndSample(1);
							_statsCollector.IncrementBridgeOperationsSent(operations.Length);
							_statsCollector.IncrementBridgeOperationsSentPerSec(operations.Length);
						}

						if (result.Count != 0)
						{
							System.Collections.ArrayList list = new System.Collections.ArrayList();
							foreach (System.Collections.DictionaryEntry item in result)
							{
								var value = item.Value;
								if (value is EnqueuResult && (EnqueuResult)value == EnqueuResult.Full)
								{
									return result;
								}
								list.Add(item.Key);
								NCacheLog.Error("BridgeReplicator.DoBridgeOperation", "Fail due to :" + item.Value?.ToString());
							}

							operations = (Common.DataStructures.BridgeOperation[])list.ToArray(typeof(Common.DataStructures.BridgeOperation));
						}
						else
						{
							break;
						}
					}
				}
				catch (ConnectionLostException)
				{
					NCacheLog.Error("BridgeReplicator.DoBridgeOperation", "connection with bridge lost");
					System.Threading.Thread.Sleep(1000);

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
				catch (ThreadAbortException) { throw; }
				catch (ThreadInterruptedException) { throw; }
				catch (Exception e)
				{
					NCacheLog.Error("BridgeReplicator.DoBridgeOperation", e.ToString());

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
			}
			ContinueReplicationToBridge(IsClearInArray);
			return null;
		}

		private Common.DataStructures.StateTransferInfo GetStateTransferInfo()
		{
			int count = 0;
			Common.DataStructures.StateTransferInfo transferInfo = null;
			while (count <= _bulkOpFailureRetryThreshhold)
			{
				try
				{
					count++;

					if (_clientMgr != null)
					{
						transferInfo = _clientMgr.GetStateTansferInfo();
					}

					break;
				}
				catch (ConnectionLostException)
				{
					NCacheLog.Error("BridgeReplicator.GetStateTransferInfo", "connection with bridge lost");
					System.Threading.Thread.Sleep(1000);

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
				catch (ThreadAbortException e)
				{
					NCacheLog.Error("BridgeReplicator.GetStateTransferInfo", e.ToString());
					throw;
				}
				catch (ThreadInterruptedException e)
				{
					NCacheLog.Error("BridgeReplicator.GetStateTransferInfo", e.ToString());
					throw;
				}
				catch (Exception e)
				{
					NCacheLog.Error("BridgeReplicator.GetStateTransferInfo", e.ToString());

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
			}
			return transferInfo;
		}

		private void SignalEndOfSateTransfer()
		{
			int count = 0;

			while (count <= _bulkOpFailureRetryThreshhold)
			{
				try
				{
					count++;

					if (_clientMgr != null)
					{
						_clientMgr.SignalEndOfStateTransfer();
					}

					break;
				}
				catch (ConnectionLostException)
				{
					NCacheLog.Error("BridgeReplicator.SignalEndOfSateTransfer", "connection with bridge lost");
					System.Threading.Thread.Sleep(1000);

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
				catch (Exception e)
				{
					NCacheLog.Error("BridgeReplicator.SignalEndOfSateTransfer", e.ToString());

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
			}
		}

		private void SendTransferableKeyList(System.Collections.ArrayList keyList)
		{
			int count = 0;

			while (count <= _bulkOpFailureRetryThreshhold)
			{
				try
				{
					count++;

					if (_clientMgr != null)
					{
						_clientMgr.SendTansferableKeyList(keyList);
					}
					break;
				}
				catch (ConnectionLostException)
				{
					NCacheLog.Error("BridgeReplicator.SendTransferableKeyList", "connection with bridge lost");
					System.Threading.Thread.Sleep(1000);

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
				catch (Exception e)
				{
					NCacheLog.Error("BridgeReplicator.SendTransferableKeyList", e.ToString());

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
			}
		}

		private System.Collections.ArrayList GetTransferableItemsKeyList()
		{
			int count = 0;
			System.Collections.ArrayList transferableList = null;
			while (count <= _bulkOpFailureRetryThreshhold)
			{
				try
				{
					count++;

					if (_clientMgr != null)
					{
						transferableList = _clientMgr.GetTansferableKeyList();
					}
					break;
				}
				catch (ConnectionLostException)
				{
					NCacheLog.Error("BridgeReplicator.GetTransferableItemsKeyList", "connection with bridge lost");
					System.Threading.Thread.Sleep(1000);

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
				catch (Exception e)
				{
					NCacheLog.Error("BridgeReplicator.GetTransferableItemsKeyList", e.ToString());

					if (_clientMgr != null && !_clientMgr.IsConnected)
						TryEstablishConnection(true);

					continue;
				}
			}
			return transferableList;
		}

		internal void EnqueueOperation(Common.DataStructures.BridgeOperation[] operations)
		{
			if (_queue != null && operations != null)
			{
				try
				{
					_rwLock.AcquireWriterLock(System.Threading.Timeout.Infinite);

					for (int i = 0; i < operations.Length; i++)
					{
						EnqueueOperation(operations[i]);
					}
				}
				finally
				{
					_rwLock.ReleaseWriterLock();
				}
			}
		}

		internal void EnqueueOperation(Common.DataStructures.BridgeOperation operation)
		{
			EnqueueOperation(operation, operation.Key);
		}

		internal void EnqueueOperation(Common.DataStructures.BridgeOperation operation, object key)
		{

			if (!(_replicatorStatus.AreAllBitsSet(BridgeReplicator.ACTIVE)))
			{
				return;
			}
			if (_queue != null)
			{
				try
				{
					_rwLock.AcquireWriterLock(System.Threading.Timeout.Infinite);

					if (key == null) //It cannot be more than once. we need it for group operations
					{
						key = Guid.NewGuid().ToString() + Interlocked.Increment(ref _uniqueKeyNumber).ToString();
					}

					if (Common.Logger.DebugAnalysis.EnableDetailLogging)
					{
						Common.Logger.BridgeActivityMonitor.GetBridgeMonitor(_cacheNameWithAlias + _clientMgr.SrcCacheUniqueID + "--ToBridge").NodeActivity(operation.Key, operation);
					}

					_queue.Enqueue(key, operation);
					UpdateQueueStats();

					lock (_wait_mutex)
					{
						System.Threading.Monitor.PulseAll(_wait_mutex);
					}
				}
				finally
				{
					_rwLock.ReleaseWriterLock();
				}
			}
		}

		private Common.DataStructures.IOptimizedQueueOperation Dequeue()
		{
			Common.DataStructures.IOptimizedQueueOperation operation = null;

			if (_queue != null && (_queue.Count > 0 || _failedOperations.Count > 0) && (_replicatorStatus.AreAllBitsSet(BridgeReplicator.ACTIVE)))
			{
				try
				{
					_rwLock.AcquireWriterLock(System.Threading.Timeout.Infinite);

					if (_failedOperations.Count > 0)
					{
						operation = _failedOperations.Dequeue();
					}
					else
						operation = _queue.Dequeue() as Common.DataStructures.BridgeOperation;

					UpdateQueueStats();
				}
				finally
				{
					_rwLock.ReleaseWriterLock();
				}
			}

			return operation;
		}
		public void EqueueClearFromBridge()
		{
			if (_queue != null)
			{
				_queue.Clear();
				UpdateQueueStats();
			}
		}

		private void ContinueReplicationToBridge(bool continueReplication)
		{
			//let listansers receive the information that replication has been restarted
			if (_cache.Context.IsClusteredImpl && continueReplication)
			{
				((Caching.Topologies.Clustered.ClusterCacheBase)_cache).ContinueReplcationToBridge(true);
			}
		}

		public void LogBridgeCachesStatus()
		{
			StringBuilder logString = new StringBuilder();

			logString.AppendLine().AppendLine();
			logString.Append("---------------- Bridge Cache Status ------------").AppendLine();
			logString.Append("_uniqueKeyNumber : " + _uniqueKeyNumber).AppendLine();
			logString.Append("_cacheId : " + _cacheNameWithAlias).AppendLine();
			logString.Append("_bridgeSrcCacheId : " + _bridgeSrcCacheId).AppendLine();
			logString.Append("_isStartReplication : " + _isStartReplication).AppendLine();
			logString.Append("_isCoordinator : " + _isCoordinator).AppendLine();
			string _statusLatchStatus = string.Empty;
			_statusLatchStatus += _statusLatch.IsAnyBitsSet(FUNCTIONAL) ? "FUNCTIONAL ;" : "NONFUNCTIONAL ;";
			logString.Append("_initializationStatusLatch : " + _statusLatchStatus).AppendLine();
			string _shutdownStatusLatchStatus = string.Empty;
			if (_shutdownStatusLatch != null)
			{
				if (_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_IDLE))
				{
					_shutdownStatusLatchStatus = "NONE ; ";
				}
				if (_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_COMPLETED))
				{
					_shutdownStatusLatchStatus = "SHUTDOWN_COMPLETED ; ";
				}
				if (_shutdownStatusLatch.IsAnyBitsSet(BridgeRemoval.SHUTDOWN_INPROGRESS))
				{
					_shutdownStatusLatchStatus = "SHUTDOWN_INPROGRESS ;  ";
				}
			}
			logString.Append("_shutdownStatusLatch : " + _shutdownStatusLatchStatus).AppendLine();
			string _replicatorStatusStatus = string.Empty;
			_replicatorStatusStatus += _replicatorStatus.IsAnyBitsSet(ACTIVE) ? "ACTIVE ;" : "PASSIVE ;";
			logString.Append("_replicatorStatus : " + _replicatorStatusStatus).AppendLine();
			if (_thread != null)
			{
				logString.Append("Replicator Thread State : " + _thread.ThreadState).AppendLine();
			}
			if (_stateTransferManager != null)
			{
				logString.AppendLine();
				logString.Append("---------------- Bridge Cache State Transfer Manager ----------------").AppendLine();
				if (_stateTransferManager.StateTransferThread != null)
				{
					logString.Append("StateTransfer Thread State : " + _stateTransferManager.StateTransferThread.ThreadState).AppendLine();
				}
				logString.Append("_keys Count : " + _stateTransferManager.Keys.Count).AppendLine();
			}

			logString.AppendLine();
			logString.Append("---------------- Bridge Cache Queue ----------------").AppendLine();
			logString.Append("Queue Count : " + _queue.Count).AppendLine();
			logString.Append("Queue Size : " + _queue.Size).AppendLine();

			if (_clientMgr != null)
			{
				logString.AppendLine();
				logString.Append("---------------- Bridge Cache Client Manager ----------------").AppendLine();
				logString.Append("_clientMgr.CacheID : " + _clientMgr.CacheNameWithAlias).AppendLine();
				logString.Append("_clientMgr.SrcCacheUniqueID : " + _clientMgr.SrcCacheUniqueID).AppendLine();
				logString.Append("_clientMgr.IsReplicateToBridge : " + _clientMgr.IsReplicateToBridge).AppendLine();
				logString.Append("_clientMgr.IsStarted : " + _clientMgr.IsStarted).AppendLine();
				logString.Append("_clientMgr.IsConnected : " + _clientMgr.IsConnected).AppendLine();
			}
			logString.AppendLine("-----------------------------------------------------------------------------").AppendLine();

			NCacheLog.CriticalInfo(logString.ToString());
		}

		/// <summary>
		/// Add servers if new server joined the cache cluster.
		/// </summary>
		/// <param name="properties"></param>
		public void AddServers(Hashtable properties)
		{
			if (_clientMgr != null)
			{
				_clientMgr.AddServers(properties);
			}
		}

		#region	/                 --- Proxy Performance Counters ---           /

		private void UpdateQueueStats()
		{
			if (_statsCollector != null)
			{
				_statsCollector.SetBridgeQueueCount(_queue.Count);
				_statsCollector.SetBridgeQueueSize(_queue.Size);
			}
		}

		private void ResetPerfStats()
		{
			if (_statsCollector != null)
			{
				_statsCollector.ResetBridgeCounters();
			}
		}

		private void LogChangeInReplicatorStatus(string module)
		{
			if (NCacheLog != null)
			{
				if (_statusLatch.IsAnyBitsSet(BridgeReplicator.FUNCTIONAL))
				{
					NCacheLog.CriticalInfo(module, "Replication to bridge started.");
				}
				else if (_statusLatch.IsAnyBitsSet(BridgeReplicator.NONFUNCTIONAL))
				{
					NCacheLog.CriticalInfo(module, "Replication to bridge stopped.");
				}
			}
		}
		#endregion

		private void CreateThreadForPeriodicallyCheckingSpace()
		{
			lock (_sync_mutex)
			{
				if (_isBridgeSizeCheckingThreadActive || _statusLatch.IsAnyBitsSet(FUNCTIONAL))
				{
					NCacheLog?.CriticalInfo("BridgeReplicator", $"Is check for bridge size thread active: {_isBridgeSizeCheckingThreadActive}, Is replication status functional: {_statusLatch.IsAnyBitsSet(FUNCTIONAL)}");
				}
				else
				{
					_checkForSpaceInBridge = new Thread(new ThreadStart(PeriodicallyCheckForSpace))
					{
						IsBackground = true,
						Name = "BridgeSpaceChecker",
						Priority = ThreadPriority.Normal,
					};
					_isBridgeSizeCheckingThreadActive = true;
					_checkForSpaceInBridge.Start();
				}
			}
		}

		private void PeriodicallyCheckForSpace()
		{
			try
			{
				while (_statusLatch.IsAnyBitsSet(NONFUNCTIONAL))
				{
					try
					{
						if (_clientMgr != null && _clientMgr.IsSpaceAvailableInBridge())
						{
							_statusLatch.SetStatusBit(FUNCTIONAL, NONFUNCTIONAL);
							LogChangeInReplicatorStatus("BridgeReplicator.CheckForSpace");
						}

						System.Threading.Thread.Sleep(_bridgeSizeCheckingInterval);
					}
					catch (ThreadAbortException) { }
					catch (ThreadInterruptedException) { }
					catch (ConnectionLostException)
					{
						if (NCacheLog != null)
							if (NCacheLog.IsErrorEnabled) NCacheLog.Error("BridgeReplicator.CheckForSpace", "Connection with bridge lost.");

						System.Threading.Thread.Sleep(1000);

						if (_clientMgr != null && !_clientMgr.IsConnected)
							TryEstablishConnection(true);
					}
					catch (Exception ex)
					{
						NCacheLog.CriticalInfo("BridgeReplicator.CheckForSpace", ex.ToString());
						if (_clientMgr != null && !_clientMgr.IsConnected)
							TryEstablishConnection(true);
					}
				}
			}
			finally
			{
				lock (_sync_mutex)
				{
					_isBridgeSizeCheckingThreadActive = false;
					_checkForSpaceInBridge = null;
				}
			}
		}

		#region	/                 --- IDisposable Impl ---           /

		public void Dispose()
		{
			StopStateTransfer();
			Stop();

			_queue.Clear();
			UpdateQueueStats();
			_queue = null;

			if (_clientMgr != null)
			{
				_clientMgr.Dispose();
				_clientMgr = null;
			}

			if (_checkForSpaceInBridge != null)
				_checkForSpaceInBridge.Interrupt();

			_utcBasedHPClock.Dispose();
		}

		#endregion

		private class StateTransferManager
		{
			private BridgeReplicator _replicator;
			private System.Collections.ArrayList _keys = new ArrayList();
			private int _bulkTransferSizeThreshhold = 512000;
			private Caching.Topologies.CacheBase _cache;
			private Thread _thread;
			private object _sync_mutex = new object();
			private ILogger _ncacheLog;
			private string _cacheNameForLogging;
			private ILogger NCacheLog { get { return _ncacheLog; } }

			bool _hasInitiatedStateTransfer;
			protected long _collectionDataThreshold = 20480;

			public StateTransferManager(BridgeReplicator replicator, Caching.Topologies.CacheBase srcCache, ILogger NCacheLog)
			{
				_replicator = replicator;
				_cache = srcCache;
				_ncacheLog = NCacheLog;
			}

			public bool HasInitiatedStateTransfer
			{
				get { return _hasInitiatedStateTransfer; }
			}

			public void Start()
			{
				if (_thread == null)
				{
					_thread = new System.Threading.Thread(new ThreadStart(Run));
					_thread.Name = "BridgeReplicator.StateTransfer";
					_thread.IsBackground = true;
					_thread.Start();
				}
			}

			public void Stop()
			{
				if (_thread != null && _thread.IsAlive)
				{
					try
					{
						NCacheLog.Flush();
						_thread.Interrupt();
						_thread = null;
					}
					catch (Exception) { }
				}
			}

			public void Clear()
			{
				lock (_keys.SyncRoot)
				{
					_keys.Clear();
				}
			}

			public void Restart()
			{
				Stop();
				Start();
			}

			public System.Threading.Thread StateTransferThread { get { return _thread; } }

			public System.Collections.ArrayList Keys { get { return _keys; } }

			private void Run()
			{
				System.Collections.Hashtable operations = new Hashtable();
				int operationQueueSize = 0;

				Caching.CacheEntry entry = null;
				try
				{

					if (InitiateStateTransfer())
					{
						NCacheLog.CriticalInfo("BridgeReplicator.StateTransfer.Process", " State transfer has started");

						while (_keys.Count > 0)
						{
							try
							{
								var key = _keys[0];
								lock (_keys.SyncRoot)
								{
									_keys.RemoveAt(0);
								}

								if (key != null)
								{
									Caching.OperationContext operationContext = new Caching.OperationContext(Caching.OperationContextFieldName.OperationType, Caching.OperationContextOperationType.CacheInternal);
									operationContext.Add(Caching.OperationContextFieldName.StateTransfer, true);
									entry = _cache.Get(key, operationContext);
									if (entry != null)
									{
										if (entry.Type == EntryType.CacheItem)
										{
											entry.BridgeOpTimeStamp = _replicator._utcBasedHPClock.GetCurrentTime();
											operations.Add(key, entry);
											operationQueueSize += entry.Size;
										}
										else
										{
											SendDataTypeDataToBridge((string)key, entry);
										}
									}
								}

								if (operationQueueSize >= _bulkTransferSizeThreshhold)
								{
									operationQueueSize = 0;
									SendDataToBridge(operations);
									operations.Clear();
								}
							}
							catch (ThreadAbortException)
							{
								break;
							}
							catch (ThreadInterruptedException)
							{
								break;
							}
							catch (Exception ex)
							{
								NCacheLog.Error("StateTransferManager.Run", ex.ToString());
							}
						}

						if (operations.Count > 0) SendDataToBridge(operations);

						SignalEndOfStateTransfer();

                        NCacheLog.CriticalInfo("BridgeReplicator.StateTransfer.Process", " State transfer has end");
                    }
                }
                catch (ThreadAbortException)
				{
				}
				catch (ThreadInterruptedException)
				{
				}
				catch (Exception e)
				{
					NCacheLog.Error("StateTransferManager.Run", "Exiting the task. Error: " + e.ToString());
				}
			}

			private void SignalEndOfStateTransfer()
			{
				try
				{
					_replicator.SignalEndOfSateTransfer();
				}
				catch (Exception e)
				{
					NCacheLog.Error("StateTransferManager.SignalEndOfStateTransfer", e.ToString());
				}
			}

			private void SendDataToBridge(System.Collections.Hashtable items)
			{
				if (items != null && items.Count > 0)
				{
					Common.DataStructures.BridgeOperation[] operations = new Common.DataStructures.BridgeOperation[items.Count];
					int index = 0;

					System.Collections.IDictionaryEnumerator ide = items.GetEnumerator();
					while (ide.MoveNext())
					{
						Caching.CacheEntry entry = ide.Value as Caching.CacheEntry;
						if (entry != null)
						{
							Common.DataStructures.BridgeOperation op = new Common.DataStructures.BridgeOperation(BridgeOpCodes.Insert, (string)ide.Key, entry, entry.Size, entry.BridgeOpTimeStamp.Value);
							op.IsStateTransferOperation = true;
							operations[index] = op;
							index++;
						}
					}

					if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.SendDataToBridge", "bulk operation size:" + operations.Length);

					SendUntilTaken(operations);
				}
			}

			private bool InitiateStateTransfer()
			{
				bool doStateTransfer = true;
				lock (_keys.SyncRoot)
				{
					_keys.Clear();
				}

				_replicator._statusLatch.WaitForAny(BridgeReplicator.FUNCTIONAL);

				if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.InitiateStateTransfer", "initiating negotiations with bridge");

				Common.DataStructures.StateTransferInfo transferInfo = GetStatusOfStateTransfer();

				doStateTransfer = true;

				if (transferInfo != null)
				{
					if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.InitiateStateTransfer", $"State transfer status: {transferInfo.Status}");

					switch (transferInfo.Status)
					{
						case Common.DataStructures.StateTransferStatus.Idle:
							LoadKeysFromCache();
							SendTransferableKeyListToBridge();
							break;
						case Common.DataStructures.StateTransferStatus.Negotiating:
							UpdateStateTransferKeyList(transferInfo.TransferableKeys);
							break;
						case Common.DataStructures.StateTransferStatus.Transferring:
							doStateTransfer = false;
							break;
						default:
							break;
					}
					if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.InitiateStateTransfer", "initiated successfully");
				}
				else
				{
					doStateTransfer = false;
				}

				//Only the coordinator transfers state to the bridge
				if (_cache is Caching.Topologies.Clustered.ClusterCacheBase && !((Caching.Topologies.Clustered.ClusterCacheBase)_cache).Cluster.IsCoordinator)
					doStateTransfer = false;

				_hasInitiatedStateTransfer = true;
				return doStateTransfer;
			}

			private Common.DataStructures.StateTransferInfo GetStatusOfStateTransfer()
			{
				Common.DataStructures.StateTransferInfo transferInfo = null;

				if (_replicator != null)
				{
					transferInfo = _replicator.GetStateTransferInfo();
				}
				return transferInfo;
			}

			private void UpdateStateTransferKeyList(System.Collections.ArrayList keyList)
			{
				if (keyList != null)
				{
					if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.UpdateStateTransferKeyList ", "transferable key list count:" + keyList.Count);
					for (int i = 0; i < keyList.Count; i++)
					{
						lock (_keys.SyncRoot)
						{
							_keys.Add(keyList[i]);
						}
					}
				}
				else
				{
					if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.UpdateStateTransferKeyList ", "no transferable keys found");
				}
			}

			private void LoadKeysFromBridge()
			{
				if (_replicator != null)
				{
					System.Collections.ArrayList keyList = _replicator.GetTransferableItemsKeyList();
					UpdateStateTransferKeyList(keyList);
				}
			}

			private void SendTransferableKeyListToBridge()
			{
				if (_replicator != null)
				{
					_replicator.SendTransferableKeyList(_keys);
				}
			}

			private void LoadKeysFromCache()
			{
				if (_cache != null)
				{
					System.Collections.IDictionaryEnumerator ide = _cache.GetEnumerator();
					if (ide != null)
					{
						while (ide.MoveNext())
						{
							try
							{
								lock (_keys.SyncRoot)
								{
									_keys.Add(ide.Key);
								}
							}
							catch (Exception)
							{ }
						}
					}
					if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.LoadKeysFromCache", "transferable key list count: " + _keys.Count);
				}
			}

			public bool IsAlive
			{
				get
				{
					if (_thread != null)
						return _thread.IsAlive;
					else
						return false;
				}
			}

			#region /             --- Collection Pointer Handling For State Transfer  ---             /

			private void SendDataTypeDataToBridge(string key, Caching.CacheEntry cacheEntry)
			{
				Caching.CacheEntry clone = null;
				int operationQueueSize = 0;

				clone = cacheEntry.Clone() as Caching.CacheEntry;

				Queue<Common.DataStructures.BridgeOperation> bridgeOperations = new Queue<Common.DataStructures.BridgeOperation>();
				Common.DataStructures.BridgeOperation notificationOperation = new Common.DataStructures.BridgeOperation(Alachisoft.NCache.Common.DataStructures.BridgeOpCodes.AddDataTypeNotification, key, _replicator._utcBasedHPClock.GetCurrentTime());
				notificationOperation.IsCollectionOperation = true;
				bridgeOperations.Enqueue(notificationOperation);

				//Creating create collection operation.
				var collectionOperation = new CreateOrGetOperation(key, Util.MiscUtil.EntryTypeToDistributedDataType(cacheEntry.Type));
				Common.DataStructures.BridgeOperation createCollectionOperation = new Common.DataStructures.BridgeOperation(Alachisoft.NCache.Common.DataStructures.BridgeOpCodes.CreateCollection, Guid.NewGuid().ToString(), clone, collectionOperation, _replicator._utcBasedHPClock.GetCurrentTime());
				bridgeOperations.Enqueue(createCollectionOperation);

				if (cacheEntry.Type == EntryType.Counter)
				{
					SendDataToBridge(bridgeOperations);
					//No use to go ahead if it it just a counter
					return;
				}
				else GetCollectionPointer(key);

				while (_collectionPointer != null)
				{
					DataTransferOperation operation = _collectionPointer.GetTransferableOperationForBridge(_collectionDataThreshold);
					Common.DataStructures.BridgeOperation addCollectionOperation = new Common.DataStructures.BridgeOperation(Alachisoft.NCache.Common.DataStructures.BridgeOpCodes.UpdateCollection, Guid.NewGuid().ToString(), operation, _replicator._utcBasedHPClock.GetCurrentTime());
					addCollectionOperation.IsCollectionOperation = true;

                    operationQueueSize += operation.Size;
                    bridgeOperations.Enqueue(addCollectionOperation);

					if (!_collectionPointer.HasMoreData)
						_collectionPointer = null;

					if (operationQueueSize >= _bulkTransferSizeThreshhold)
					{
						operationQueueSize = 0;
						SendDataToBridge(bridgeOperations);
						bridgeOperations.Clear();
					}
				}
				SendDataToBridge(bridgeOperations);
			}
			private Caching.Topologies.Clustered.StateTransfer.Collections.CollectionPointer _collectionPointer;

			private void GetCollectionPointer(string key)
			{
				Caching.OperationContext operationContext = new Caching.OperationContext(Caching.OperationContextFieldName.OperationType, Caching.OperationContextOperationType.CacheInternal);
				operationContext.Add(Caching.OperationContextFieldName.StateTransfer, true);
				Caching.DataTypes.Collection.CollectionState stateInfo = _cache.InternalCache.GetCollectionState(key, operationContext);

				if (stateInfo != null)
				{
					if (stateInfo.Entry.Type == EntryType.Dictionary)
					{
						_collectionPointer = new DictionaryPointer(key, stateInfo);
					}
					else
					{
						_collectionPointer = new CollectionPointer(key, stateInfo);
					}
				}
			}

			/// <summary>
			/// Sends the operations and, while the bridge's queue is full, waits for space and sends again
			/// those it did not take.
			/// </summary>
			private void SendUntilTaken(Common.DataStructures.BridgeOperation[] operations)
			{
				var failedOperations = _replicator.DoBridgeOperation(operations, false);
				while (failedOperations != null)
				{
					_replicator.OnQueueFull();
					System.Collections.ArrayList retryList = new System.Collections.ArrayList();
					foreach (System.Collections.DictionaryEntry item in failedOperations)
					{
						retryList.Add(item.Key);
					}
					failedOperations = _replicator.DoBridgeOperation((Common.DataStructures.BridgeOperation[])retryList.ToArray(typeof(Common.DataStructures.BridgeOperation)), false);
				}
			}

			private void SendDataToBridge(Queue<Alachisoft.NCache.Common.DataStructures.BridgeOperation> dataTypeOperations)
			{
				if (dataTypeOperations != null && dataTypeOperations.Count > 0)
				{
					int index = 0;
					Alachisoft.NCache.Common.DataStructures.BridgeOperation dataTypeOperation;
					Alachisoft.NCache.Common.DataStructures.BridgeOperation[] operations = new Alachisoft.NCache.Common.DataStructures.BridgeOperation[dataTypeOperations.Count];
					while (dataTypeOperations.Count > 0)
					{
						dataTypeOperation = dataTypeOperations.Dequeue();
						operations[index++] = dataTypeOperation;
					}

					if (NCacheLog.IsInfoEnabled) NCacheLog.Info("BridgeStateTransfer.SendDataToBridge", "Bulk operation size:" + operations.Length);

					SendUntilTaken(operations);
				}
			}

			#endregion
		}
	}
}
