/*
 * Manages one cache that runs as a local, single-node cache on one server. It does this by sending
 * each management action to the CacheNode that the NodeManager holds for that server's address.
 * Most actions pass the node to an inherited ...Internal helper, wrap the result in an
 * AsyncOperation and add it to RunningTask, and several block on the remote call so they return a
 * task that has already finished. Applying configuration first raises the cache config version.
 * Removal chains a stop, an optional persistence-ownership cleanup and the removal itself, while
 * restart chains a stop and then a start. Health and server status come from a single node status
 * whose connectivity falls back to Disconnected on any error.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Enum;
using StoreType = Alachisoft.NCache.PremiseProvider.Utility.StoreType;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.ModuleManagement;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.CacheManagement;
using Alachisoft.NCache.Runtime.Exceptions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StringExtension = Alachisoft.NCache.PremiseProvider.Utility.StringExtension;
using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using CacheNodeStatus = Alachisoft.NCache.PremiseProvider.Model.CacheNodeStatus;
using ServerNode = Alachisoft.NCache.Runtime.CacheManagement.ServerNode;

namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// Every action targets the one server in ServerIP, and GetIPList returns only that address.
    /// GetConnection and the perfmon name lookups are the members that accept another address.
    /// </summary>
    public class LocalCacheManager : CacheManagerBase
    {
        /// <summary>
        /// Supplies CacheNode connections by server address. This class keeps no node of its own
        /// and looks the node up again on each use.
        /// </summary>
        private readonly NodeManager _nodeManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalCacheManager"/> class.
        /// </summary>
        /// <param name="server">The name of the server.</param>
        /// <param name="cacheServerConfig">The cacheServerConfig.</param>
        /// <param name="nodeManager">The nodeManager.</param>
        /// <param name="uiCommunicator">The uiCommunicator.</param>
        /// <param name="logger">The logger.</param>
        public LocalCacheManager(string server, CacheServerConfig cacheServerConfig, NodeManager nodeManager , UICommunicator uiCommunicator,
            ILogger logger) : base(cacheServerConfig, logger) // local-cache config
        {
            _nodeManager = nodeManager;
            ServerIP = server;

            // Resolves the node once during construction so it exists in the manager before any
            // action runs. Later calls reach it again through Node.
            _nodeManager.CreateOrGet(server);
        }

        /// <summary>
        /// Gets the server ip.
        /// </summary>
        /// <value>The server ip.</value>
        public string ServerIP { get; }

        /// <summary>
        /// Calls CreateOrGet on every access, so each action uses whatever node the manager holds
        /// for ServerIP at that moment.
        /// </summary>
        private CacheNode Node => _nodeManager.CreateOrGet(ServerIP);

        /// <summary>
        /// Nothing to prepare here, because the node was already requested in the constructor.
        /// </summary>
        public override void Initialize()
        {
        }

        public override string CacheType => CacheTopologyType.LocalCache;

        public override bool IsApplyFeasible(long size)
        {
            // If the remote check fails for any reason, such as an unreachable node, the exception
            // is swallowed and the method reports false.
            try
            {
                return !Node.CommunicationServer.CanApplyHotConfiguration(CacheName, size);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public override Task<bool[]> ApplyConfigurationAsync(SecurityModel securityModel,
            CancellationToken cancellationToken, bool supressNotification = false, bool updateMap = false,
            string registerAs = "", bool hotApply = false, PostActionContext postActionContext = null)
        {
            // The version is raised before the apply task starts, so it stays raised even if the
            // apply later fails.
            IncrementCacheConfigVersion();
            // Task.WhenAll over a one-element array turns the single Task<bool> into the
            // Task<bool[]> this override must return. A successful apply yields an array with
            // exactly one value.
            var tasks = new[]
            {
                ApplyConfigurationAsyncInternal(Node, securityModel, cancellationToken, null, "")
            };

            var task = Task.WhenAll(tasks);

            if (updateMap)
            {
                // updateMap has an effect only when the store is modular and the topology is
                // local. Any other configuration skips map generation entirely.
                if (IsDistributedModule(_cacheConfiguration))
                {
                    ModuleDistributionGenerator moduleDistribution = new ModuleDistributionGenerator(_cacheConfiguration);

                    foreach (var module in _cacheConfiguration.CacheSettings.Modules.ExternalModules)
                    {
                        // Each external module with this exact name has its distribution map
                        // regenerated from the value of its first parameter. Modules with other
                        // names are left alone.
                        if (module.ModuleName.Equals("lucene-net-4.8"))
                        {
                            // A failed generation throws after the apply task has already started.
                            // The apply keeps running, but no operation is recorded for it.
                            if(!moduleDistribution.GenerateMapFromExistingMap(module.Parameters[0].ParamValue))
                                throw new Exception($"Failed to generate map from existing module map for {CacheSettings.Name} cache.");
                        }
                    }
                }
            }

            // With supressNotification set, the apply still runs but nothing is added to
            // RunningTask.
            if (!supressNotification)
            {
                var operation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.APPLYCONFIGURATION,
                    Name = StringExtension.FormatText(LocalizedText.Apply_local_cache_config_action),
                    Parameters = new[] { ServerIP, CacheName }
                };
                RunningTask.Add(operation);
            }

            return task;
        }
        public Task<bool> IsPlaygroundInstalled(CancellationToken cancellationToken)
        {
            // Asks the node bound to this host rather than ServerIP. When no such node is found,
            // the method returns null instead of a task, so callers must check for null before
            // awaiting.
            var hostServerNode = Helper.GetBindedIPAddressNode();
            if (hostServerNode == null)
                return null;


            return TaskHelper.RunTaskAsync(() =>
            {
                return hostServerNode.CommunicationServer.IsPlayGroundInstalled();
            }, cancellationToken);
        }

        public override Task<bool[]> ApplyHotConfigurationAsync(SecurityModel securityModel,
            CancellationToken cancellationToken)
        {
            // Follows the same steps as ApplyConfigurationAsync but always records the operation,
            // because this method has no option to suppress it.
            IncrementCacheConfigVersion();
            var tasks = new[]
            {
                ApplyHotConfigurationAsyncInternal(Node, securityModel, cancellationToken)
            };

            var task = Task.WhenAll(tasks);

            var operation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.APPLYHOTCONFIGURATION,
                Name = StringExtension.FormatText(LocalizedText.Apply_hot_local_cache_config_action),
                Parameters = new[] { ServerIP, CacheName }
            };
            RunningTask.Add(operation);

            return task;
        }

        public override Task ResetCacheConfiguration(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            Task task;
            try
            {
                task = ResyncCacheConfigFromServer(Node, securityModel, cancellationToken);
                // Wait blocks until the resync is done and wraps any failure in an
                // AggregateException. That is why the filter below also checks InnerException.
                task.Wait();
            }
            catch (Exception ex) when (ex is ManagementException || (ex as AggregateException)?.InnerException is ManagementException)
            {
                // A ManagementException, whether thrown directly or wrapped, is reported as the
                // cache not being registered on ServerIP. Any other exception passes through
                // unchanged.
                var details = new[] { CacheName, ServerIP };
                throw new ManagementException(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_NOT_REGISTERED,
                    details));
            }

            return task;
        }

        public override Task<bool[]> CreateCacheAsync(bool isExistingIndexDirectory, SecurityModel securityModel,
            CancellationToken cancellationToken)
        {
            try
            {
                // The post-action context names this server and the CreateCache action, and it is
                // handed to the internal create call.
                var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, this.ServerIP, PostActionsEnum.CreateCache);
                // The response port is computed from a list that holds only ServerIP.
                var task = CreateCacheAsyncInternal(Node, securityModel, cancellationToken, null, postActionContext, GetCommonRespPort(new string[] { ServerIP }));
                var tasks = new Task<bool>[]
                    {
                        task
                    };

                Task<bool[]> createTask = Task.WhenAll(tasks);
                // Blocks until creation finishes. A failure surfaces here as an AggregateException
                // and goes to the catch, so any createTask that is returned has already completed.
                task.Wait();

                var operation = new AsyncOperation()
                {
                    Task = createTask,
                    Type = OperationType.CREATECACHE,
                    Name = StringExtension.FormatText(LocalizedText.Create_local_cache_action),
                    Parameters = new[] { CacheName }
                };
                RunningTask.Add(operation);

                return createTask;
            }
            catch (Exception ex)
            {
                // A failed create is recorded as a faulted operation and passed to
                // NodeManager.Instance.AddNotification. It is then rethrown to the caller.
                var errorOperation = new AsyncOperation()
                {
                    Task = Task.FromException(ex),
                    Type = OperationType.CREATECACHE,
                    Name = StringExtension.FormatText(LocalizedText.Create_local_cache_action),
                    Parameters = new[] { CacheName }
                };
                RunningTask.Add(errorOperation);

                NodeManager.Instance.AddNotification(errorOperation);

                throw ex;
            }
        }

        public override Task RemoveCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool removePersistedData = false)
        {
            Task task = null;

            var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, this.ServerIP, PostActionsEnum.RemoveCache);

            // StopCacheAsync blocks and rethrows, so a failed stop throws out of this method
            // before the chain is built. RemoveCacheAsyncInternal runs only if the earlier steps
            // ran to completion; otherwise its continuation is cancelled and the returned task
            // ends cancelled.
            Task[] tasks =
            {
                ((Task)StopCacheAsync(securityModel, cancellationToken, isGracefulShutdown: false, suppressNotification:false).ContinueWith(e =>
                {
                    // Take a store that is distributed with persistence and has
                    // removePersistedData false: the ownership info is removed first. With
                    // removePersistedData true, or a store without persistence, this step
                    // completes at once with true.
                    if(!CacheSettings.Store.IsDistributedCacheWithPersistence() || removePersistedData)
                        return Task.FromResult(true);
                    
                    // RemovePersistenceOwnershipInfoAsync catches remote errors itself, so a
                    // failed cleanup does not stop the removal that follows.
                    return RemovePersistenceOwnershipInfoAsync(securityModel, cancellationToken);
                }).Unwrap()).ContinueWith(e => RemoveCacheAsyncInternal(Node, securityModel, cancellationToken, removePersistedData, postActionContext), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap()
            };

            task = Task.WhenAll(tasks);

            var operation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.REMOVECACHE,
                Name = StringExtension.FormatText(LocalizedText.Remove_local_cache_action),
                Parameters = new[] { CacheName }
            };

            RunningTask.Add(operation);

            return task;
        }

        public override Task StartCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool suppressNotification = false)
        {
            Task task;
            try
            {
                var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, this.ServerIP, PostActionsEnum.StartCache);
                // Waits for the start to finish, so on success the method returns a task that has
                // already completed.
                StartCacheInternalAsync(Node, securityModel, cancellationToken, null, null, postActionContext).Wait();
            }
            catch (Exception ex)
            {
                // ThrowSecurityExceptionIfOccured gets the first chance to throw. If it returns,
                // the failure is recorded as a faulted operation and rethrown.
                ThrowSecurityExceptionIfOccured(ex, ServerIP);
                var operation = new AsyncOperation()
                {
                    Task = Task.FromException(ex),
                    Type = OperationType.STARTCACHE,
                    Name = StringExtension.FormatText(LocalizedText.Start_local_cache_action),
                    Parameters = new[] { CacheName }
                };
                RunningTask.Add(operation);

                throw ex;
            }

            task = Task.CompletedTask;
            // suppressNotification only skips the success entry, and RestartCacheAsync uses it so
            // that just the restart is recorded. Failures are recorded regardless.
            if (!suppressNotification)
            {
                var operation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.STARTCACHE,
                    Name = StringExtension.FormatText(LocalizedText.Start_local_cache_action),
                    Parameters = new[] { CacheName }
                };

                RunningTask.Add(operation);
            }

            return task;
        }

        public override Task StopCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken,
            bool isGracefulShutdown = false, bool suppressNotification = false)
        {
            Task task;
            try
            {
                var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, this.ServerIP, PostActionsEnum.StopCache);
                // Waits for the stop, so the stop has finished by the time this method returns or
                // throws.
                StopCacheInternalAsync(Node, securityModel, cancellationToken, isGracefulShutdown, postActionContext).Wait();
            }
            catch (Exception ex)
            {
                // Same handling as a failed start: the security helper may throw first, and
                // otherwise a faulted entry is recorded and the exception rethrown.
                ThrowSecurityExceptionIfOccured(ex, this.ServerIP);
                var operation = new AsyncOperation()
                {
                    Task = Task.FromException(ex),
                    Type = OperationType.STOPCACHE,
                    Name = StringExtension.FormatText(LocalizedText.Stop_local_cache_action),
                    Parameters = new[] { CacheName }
                };
                RunningTask.Add(operation);

                throw ex;
            }

            task = Task.CompletedTask;
            if (!suppressNotification)
            {
                var operation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.STOPCACHE,
                    Name = StringExtension.FormatText(LocalizedText.Stop_local_cache_action, CacheName),
                    Parameters = new[] { CacheName }
                };

                RunningTask.Add(operation);
            }

            return task;
        }

        public override Task<Dictionary<string, byte[]>> GetProviders(CancellationToken cancellationToken)
        {
            var task = GetProvidersInternalAsync(Node, cancellationToken);
            // Blocks until the providers are fetched. A failure throws here as an
            // AggregateException before anything is recorded.
            task.Wait();

            var operation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.GETPROVIDER,
                Name = StringExtension.FormatText(LocalizedText.Get_provider_action),
                Parameters = new[] { CacheName }
            };
            RunningTask.Add(operation);

            return task;
        }

        public override Task RestartCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken,
            bool isGracefulShutdown = false)
        {

            Task task;

            // The stop runs with notifications suppressed so that only the restart entry appears.
            // If the stop throws, no start is attempted and nothing is recorded.
            task = StopCacheAsync(securityModel, cancellationToken, isGracefulShutdown: false, suppressNotification: true);
            // ContinueWith without Unwrap yields a task whose result is the start task.
            // StartCacheAsync blocks internally, so the start has finished once Wait returns, and
            // a failed start faults the continuation, which makes Wait throw.
            task = task.ContinueWith(e => StartCacheAsync(securityModel, cancellationToken, true));
            task.Wait();

            var operation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.RESTARTCACHE,
                Name = StringExtension.FormatText(LocalizedText.Restart_local_cache_action),
                Parameters = new[] { CacheName, ServerIP }
            };

            RunningTask.Add(operation);


            return task;
        }

        public override Task DeployProvider(Dictionary<string, byte[]> filesData, CancellationToken cancellationToken)
        {
            Task task = null;
            try
            {
                // Unlike most actions here, the deploy task is not waited on. If the internal call
                // throws synchronously, the error is only logged and the method returns null.
                task = DeployProviderInternalAsync(Node, filesData, cancellationToken);

                var operation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.DEPLOYPROVIDER,
                    Name = StringExtension.FormatText(LocalizedText.Deploy_provider_action),
                    Parameters = new[] { CacheName }
                };

                RunningTask.Add(operation);
            }
            catch (Exception ex)
            {
                _logger.LogError("error while deploying assemblies :" + ex);
            }

            return task;
        }

        public CacheHealthStatus GetCacheHealthStats(CancellationToken cancellationToken, bool getLatestInfo = false)
        {
            // Starts from Stopped, so any path that does not prove the cache is running reports it
            // as stopped.
            var cacheHealthStatus = new CacheHealthStatus()
            {
                CacheName = this.CacheName,
                Topology = this._cacheConfiguration.CacheSettings.CacheTopology.CacheType.GetCacheTopology(),
                Status = CacheStatus.Stopped

            };

            // The single node status carries ServerIP, and GetServerStatus reads it back from
            // there.
            var nodeStatus = new CacheNodeStatus()
            {
                NodeInfo = new ServerNode()
            };
            nodeStatus.NodeInfo.ServerIP = this.ServerIP;

            try
            {
                // Uses the management poll time as the node's task timeout.
                CacheNode node = _nodeManager.CreateOrGet(ServerIP, tasktimout:ManagementConfiguration.GetPollTime());

                // The license query, host info and running check all block on their results. An
                // exception from any of them lands in the catch below.
                nodeStatus.LicenseInfo = node.GetServerLicenseInfoAsync(cancellationToken, getLatestInfo).Result;
                nodeStatus.OSInfo = node.GetHostInfo();

                // Three outcomes are possible. A running cache gives Status Running and
                // ConnectivityStatus Running, a reachable node whose cache is not running gives
                // CacheStoped, and an exception gives Disconnected.
                if (IsCacheRuuningAsync(node, cancellationToken).Result)
                {
                    var counters = GetCacheStatisticsAsync(node, cancellationToken).Result;
                    cacheHealthStatus.Status = CacheStatus.Running;
                    nodeStatus.ConnectivityStatus = ConnectivityStatus.Running;
                }
                else
                    nodeStatus.ConnectivityStatus = ConnectivityStatus.CacheStoped;
            }
            catch (Exception)
            {
                cacheHealthStatus.Status = CacheStatus.Stopped;
                nodeStatus.ConnectivityStatus = ConnectivityStatus.Disconnected;
            }

            // The collection always holds exactly one node status.
            cacheHealthStatus.CacheServerNodesStatus = new Collection<CacheNodeStatus>();
            cacheHealthStatus.CacheServerNodesStatus.Add(nodeStatus);

            return cacheHealthStatus;
        }

        public ServerStatus GetServerStatus(bool getLatestInfo = false)
        {
            // Passes the default token, so this health query cannot be cancelled from here.
            var cacheHealthStatus = GetCacheHealthStats(default, getLatestInfo);

            var serverStatus = new ServerStatus();

            // The loop runs once, for the single node status that GetCacheHealthStats always adds.
            foreach (var status in cacheHealthStatus.CacheServerNodesStatus)
            {
                serverStatus.NodeIP = status.NodeInfo.ServerIP;
                serverStatus.NodeStatus = status.ConnectivityStatus.ToString();
                // Fills NodeIpAndName from the node's address through the inherited
                // GetNodeIpAndName.
                serverStatus.NodeIpAndName = GetNodeIpAndName(serverStatus.NodeIP);

                if (status.LicenseInfo != null)
                {
                    serverStatus.LicenseType = status.LicenseInfo.LicenseType.ToString();
                }

                // ConnectivityStatus.CacheStoped becomes "CacheStoped" through ToString and is
                // displayed as "Stopped". Running and Disconnected keep their enum names.
                if (serverStatus.NodeStatus.Contains("CacheStoped"))
                {
                    serverStatus.NodeStatus = "Stopped";
                }

                if (!status.NodeUnavailable)
                {
                    serverStatus.LicenseStatus = string.Empty;

                    // A license status message is produced only for edition IDs containing NC-ENT.
                    // For any other edition, the license status stays empty.
                    if (status.LicenseInfo != null && status.LicenseInfo.EditionID != null &&
                        status.LicenseInfo.EditionID.Contains("NC-ENT"))
                    {
                        serverStatus.LicenseStatus = Helper.GetLicenseStatusMessage(status.LicenseInfo);
                    }
                }
                else
                {
                    // An unavailable node overrides whatever node status was set above.
                    serverStatus.NodeStatus = "Unavailable";
                }
            }

            return serverStatus;
        }

        public override string GetOSPlatForm()
        {
            // Reads the host info of the node at ServerIP and returns its string form.
            return GetConnection(ServerIP).GetHostInfo().ToString();
        }

        public override CacheNode GetConnection(string server)
        {
            return _nodeManager.CreateOrGet(server);
        }

        public override Task SavePerfmonLogs(string filePath, CancellationToken cancellation)
        {
            var logsfiles = new List<string>();
            try
            {
                // Fetches this cache's perfmon log from the node. On success, its path joins the
                // list that is converted below.
                var logfile = GetPerfmonLogsInternal(Node, CacheName, cancellation);

                logsfiles.Add(logfile);

                // This entry only records that the log was fetched. The conversion gets its own
                // entry further down.
                var operation = new AsyncOperation()
                {
                    Task = Task.FromResult(true),
                    Type = OperationType.SAVEPERFMONLOGS,
                    Name = StringExtension.FormatText(LocalizedText.Save_perfmon_log),
                    Parameters = new[] { CacheName, filePath }
                };
                RunningTask.Add(operation);
            }
            catch (System.IO.IOException ex)
            {
                // An IO failure is recorded as a faulted operation, while any other failure is
                // only logged. In both cases the list stays empty, so nothing is converted and a
                // completed task is returned.
                var operation = new AsyncOperation()
                {
                    Task = Task.FromException(ex),
                    Type = OperationType.SAVEPERFMONLOGS,
                    Name = StringExtension.FormatText(LocalizedText.Save_perfmon_log),
                    Parameters = new[] { CacheName, filePath }
                };
                RunningTask.Add(operation);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                    _logger.LogError(ex, null);
            }

            Task task = Task.CompletedTask;
            if (logsfiles.Count > 0)
            {
                // Converting the collected files into filePath is the one step not waited on, and
                // its task is what the method returns.
                task = ConvertToBLG(logsfiles, filePath, cancellation);

                var operation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.SAVEPERFMONLOGS,
                    Name = StringExtension.FormatText(LocalizedText.Save_perfmon_log),
                    Parameters = new[] { CacheName, filePath }
                };
                RunningTask.Add(operation);
            }

            return task;
        }

        public override Task ClearCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            Task task = null;
            try
            {
                // Blocks on the clear, so a returned task has already completed.
                task = ClearCacheAsyncInternal(securityModel, Node, cancellationToken);
                task.Wait();

                var operation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.CLEARCACHE,
                    Name = StringExtension.FormatText(LocalizedText.Clear_cache),
                    Parameters = new[] { CacheName }
                };
                RunningTask.Add(operation);
            }
            catch (Exception ex)
            {
                // If the security helper returns, the error is swallowed and nothing is recorded.
                // The method then returns the faulted task, or null if the internal call threw
                // before returning one.
                ThrowSecurityExceptionIfOccured(ex, ServerIP);
            }

            return task;
        }

        public async Task ReloadConfiguration(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            // Runs the same resync as ResetCacheConfiguration but awaits it, with no error
            // translation and no recorded operation.
            await ResyncCacheConfigFromServer(Node, securityModel, cancellationToken);
        }

        public override List<string> GetIPList()
        {
            return new List<string> { ServerIP };
        }

        public override Dictionary<string, List<PerfmonCounterDetails>> GetAllPerfmonValues(
            List<PerfmonCounterDetails> counters)
        {
            var Values = new Dictionary<string, List<PerfmonCounterDetails>>();
            // The result has one entry, keyed by ServerIP, holding the counter values the node
            // returns for this cache.
            var Node = _nodeManager.CreateOrGet(ServerIP);
            Values.Add(ServerIP, Node.CommunicationServer.GetPerfmonValues(counters, CacheName));

            return Values;
        }

        public override Dictionary<string, string> GetPerfmonCategoryNames(string ipAddress)
        {
            // Resolves the node for the given address, which need not be ServerIP. The next two
            // lookups work the same way.
            var node = _nodeManager.CreateOrGet(ipAddress);
            return node.CommunicationServer.GetPerfmonCategoryNames();
        }

        public override List<string> GetPerfmonInstanceNames(string ipAddress, string categoryName)
        {
            var node = _nodeManager.CreateOrGet(ipAddress);
            return node.CommunicationServer.GetPerfmonInstanceNames(categoryName).ToList();
        }

        public override List<string> GetPerfmonCounterNames(string ipAddress, string categoryName, string instanceName)
        {
            var node = _nodeManager.CreateOrGet(ipAddress);
            return node.CommunicationServer.GetPerfmonCounterNames(categoryName, instanceName).ToList();
        }

        public override double GetPerfmonValue(string ipAddress, string categoryName, string instanceName,
            string counterName)
        {
            // Every call throws. Counter values are only available in bulk through
            // GetAllPerfmonValues.
            throw new NotSupportedException();
        }

        public string GetServerWithJavaHomeNotSet()
        {
            try
            {
                // Returns ServerIP only when the node reports that the Java home is not set. A
                // failed check returns null, the same result as when it is set.
                if (!GetConnection(ServerIP).CommunicationServer.IsJavaHomeSet())
                {
                    return ServerIP;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public override JArray GetDefaultCounters()
        {
            // Reads the default counter list for local caches from the bundled JSON resource.
            return Utility.Helper.ParseJsonArray(GetDefaultCounterJsonPath("Resources/LocalStatisticsDefaultCounters.json"));
        }

        public bool CheckDevEdition()
        {
            // Blocks on the license query with getLatestInfo false. Any edition ID containing
            // NC-DEV counts as the dev edition.
            if (_nodeManager.CreateOrGet(ServerIP).GetServerLicenseInfoAsync(default, false).Result.EditionID
                .Contains("NC-DEV"))
            {
                return true;
            }

            return false;
        }

        public override Task StartStressTestAsync(Int32 executionTime, SecurityModel securityModel, CancellationToken cancellationToken, bool suppressNotification = false)
        {
            Task task = null;

            CacheNode node = _nodeManager.CreateOrGet(ServerIP);

            // The test starts only on a running cache. Otherwise the method returns null and
            // records nothing.
            if (IsCacheRuuningAsync(node, cancellationToken).Result)
            {
                try
                {
                    task = StartStressTestInternalAsync(securityModel, executionTime, node, cancellationToken);
                    // Blocks on the internal start. On success it records one entry and returns
                    // the task, which has already completed.
                    task.Wait();

                    var operation = new AsyncOperation()
                    {
                        Task = task,
                        Type = OperationType.STARTTESTSTRESS,
                        Name = StringExtension.FormatText(LocalizedText.Start_Test_Stress),
                        Parameters = new[] { CacheName, node.IP }
                    };
                    RunningTask.Add(operation);


                    return task;

                }
                catch (Exception ex)
                {
                    // A failure that is not a security error is logged and falls through. The code
                    // below then records an entry holding the faulted task and returns that task.
                    ThrowSecurityExceptionIfOccured(ex, node.IP);
                    _logger.LogError(ex, ErrorMessages.GetErrorMessage(ErrorCodes.Communication.GENERAL_PROBLEM, new[] { CacheName, node.IP }));
                }

                var operationN = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.STARTTESTSTRESS,
                    Name = StringExtension.FormatText(LocalizedText.Start_Test_Stress),
                    Parameters = new[] { CacheName, node.IP }
                };
                RunningTask.Add(operationN);
            }

            return task;
        }

        private Task RemovePersistenceOwnershipInfoAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            // Runs the removal through TaskHelper on the cache's data persistence settings. The
            // catch below keeps remote errors from faulting the returned task.
            return TaskHelper.RunTaskAsync(() =>
            {
                var dataPersistence = CacheSettings.CacheSettings.DataPersistence;
                try
                {
                    GetConnection(ServerIP).CommunicationServer.RemovePersistenceOwnershipInfo(dataPersistence, CacheSettings.Name);

                    // Success is recorded as a completed operation tagged with the server and
                    // cache.
                    var operation = new AsyncOperation()
                    {
                        Task = Task.FromResult(true),
                        Type = OperationType.REMOVEPERSISTENCESTOREOWNERINFO,
                        Name = StringExtension.FormatText(LocalizedText.Remove_Persistence_Store_Owner_Info),
                        Parameters = new[] { ServerIP, CacheName }
                    };
                    RunningTask.Add(operation);

                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"'LocalCacheManager->RemovePersistenceOwnershipInfoAsync' Exception Occured While Removing Cache '{CacheName}' From Server Config. ServerIP: {ServerIP}");
                    // A failure is logged and recorded as an error operation instead of being
                    // rethrown, so callers such as RemoveCacheAsync carry on.
                    var operation = new AsyncOperation()
                    {
                        Task = Task.FromException(ex),
                        IsError = true,
                        Type = OperationType.REMOVEPERSISTENCESTOREOWNERINFO,
                        Name = StringExtension.FormatText(LocalizedText.Remove_Persistence_Store_Owner_Info),
                        Parameters = new[] { ServerIP, CacheName }
                    };
                    RunningTask.Add(operation);
                }
                return;
            }, cancellationToken);
        }

        private bool IsDistributedModule(CacheServerConfig config)
        {
            // A null configuration counts as not distributed.
            if (config == null)
                return false;

            // True only when the store type is MODULAR and the topology equals "local"; both must
            // hold.
            return config.Store.GetStore().Equals(StoreType.MODULAR)
                && config.CacheSettings.CacheTopology.Topology.Equals("local");
        }
    }

}
