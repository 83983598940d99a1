/*
 * Works out and carries out a TLS restart across the nodes of a cluster. ReadNode asks one node's
 * cache server which caches, running client caches and services it has, and asks the bridge
 * connection which bridges it has when the bridge service is running. BuildSteps turns the states
 * of all nodes into one ordered list: execution service restarts, cache restarts, client cache
 * stops, bridge stops, one settle wait, bridge service restarts, then bridge starts. RunStep
 * carries out one step against the connection the caller passes in, and UsesBridgeService tells
 * the caller which kinds need a bridge connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Config.Dom;
using NewDom = Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Management.Util
{
    /// <summary>The state of one node that a TLS restart has to take into account.</summary>
    public sealed class TlsRestartNodeState
    {
        public string Node;
        public bool BridgeServiceRunning;
        public bool ExecutionServiceRunning;
        /// <summary>
        /// Names from GetRunningCaches, with null and empty names dropped; each one becomes a
        /// restart-cache step.
        /// </summary>
        public List<string> Caches = new List<string>();
        /// <summary>
        /// Only caches of type client-cache that IsRunning reports as running are kept; the plan
        /// stops these but never starts them again.
        /// </summary>
        public List<string> ClientCaches = new List<string>();
        /// <summary>
        /// Keys of GetRunningBridges; each bridge gets a stop step and, after the bridge service
        /// restart, a start step on the same node.
        /// </summary>
        public List<string> Bridges = new List<string>();
    }

    /// <summary>
    /// One step of a TLS restart. WaitMilliseconds is only used by the settle step.
    /// </summary>
    public sealed class TlsRestartStep
    {
        public string Phase;
        public string Kind;
        public string Node;
        public string Target;
        public string Text;
        /// <summary>
        /// Zero or negative makes RunStep sleep for BridgeSettleMilliseconds instead.
        /// </summary>
        public int WaitMilliseconds;
    }

    /// <summary>
    /// What a TLS restart actually does, as one ordered list of steps. It returns the steps rather
    /// than running them, so the order is checkable on its own and each step's failure can be
    /// reported against the step that failed.
    /// </summary>
    public static class TlsRestartUtility
    {
        /// <summary>
        /// Both keys go to GetServiceProcessID, and a process ID above zero counts as the service
        /// running.
        /// </summary>
        public const string BridgeServiceProcessKey = "NCBridgeSvc";
        public const string ExecutionServiceProcessKey = "NCExecutionSvc";

        /// <summary>
        /// How long to give the bridges to stop before the bridge service is restarted.
        /// </summary>
        public const int BridgeSettleMilliseconds = 5000;

        public const string ApplyPhase = "apply";
        public const string ExecutionPhase = "execution";
        public const string CachesPhase = "caches";
        public const string BridgesPhase = "bridges";

        /// <summary>
        /// RunStep dispatches on these kinds, and IsKnownStep accepts exactly these seven.
        /// </summary>
        public const string RestartExecutionServiceStep = "restart-execution-service";
        public const string RestartCacheStep = "restart-cache";
        public const string StopClientCacheStep = "stop-client-cache";
        public const string StopBridgeStep = "stop-bridge";
        public const string WaitForBridgesStep = "wait-for-bridges";
        public const string RestartBridgeServiceStep = "restart-bridge-service";
        public const string StartBridgeStep = "start-bridge";

        /// <summary>
        /// The execution, caches and bridges entries follow the order in which BuildSteps emits its
        /// steps; one phase can cover several kinds, for example caches covers both restarts and
        /// client cache stops.
        /// </summary>
        public static readonly string[] Phases = { ApplyPhase, ExecutionPhase, CachesPhase, BridgesPhase };

        /// <summary>Records what one node is running, so the plan can be built afterwards.</summary>
        public static TlsRestartNodeState ReadNode(string node, ICacheServer cacheServer, string userId, string password, Func<IBridgeServer> connectBridge)
        {
            TlsRestartNodeState state = new TlsRestartNodeState { Node = node };

            // A null list counts as no running caches.
            foreach (object name in cacheServer.GetRunningCaches(userId, password) ?? new ArrayList())
            {
                string cacheName = name?.ToString();
                if (!string.IsNullOrEmpty(cacheName)) state.Caches.Add(cacheName);
            }

            // Client caches keep their own proxy connection, so an already-running one is
            // recorded to be stopped as well.
            IDictionary props = cacheServer.GetCacheProps(Encrypt(userId), Encrypt(password));
            // The map is keyed by cache name; an entry with no key or with a value that isn't a
            // CacheServerConfig is skipped.
            foreach (DictionaryEntry entry in props ?? new Hashtable())
            {
                string cacheName = entry.Key?.ToString();
                CacheServerConfig config = entry.Value as CacheServerConfig;
                if (string.IsNullOrEmpty(cacheName) || config == null) continue;
                if (!"client-cache".Equals(config.CacheType, StringComparison.OrdinalIgnoreCase)) continue;
                // A client cache that is stopped when the node is read gets no stop step.
                if (!cacheServer.IsRunning(cacheName)) continue;
                state.ClientCaches.Add(cacheName);
            }

            state.ExecutionServiceRunning = cacheServer.GetServiceProcessID(ExecutionServiceProcessKey) > 0;
            state.BridgeServiceRunning = cacheServer.GetServiceProcessID(BridgeServiceProcessKey) > 0;

            // Bridges only exist below the service, so they are only read when it is running.
            if (state.BridgeServiceRunning)
            {
                // connectBridge is only called when the bridge service is running, so a node
                // without that service never needs a bridge connection here.
                IBridgeServer bridgeServer = connectBridge();
                Hashtable running = bridgeServer.GetRunningBridges();
                if (running != null)
                    foreach (object key in running.Keys) state.Bridges.Add(key.ToString());
            }

            return state;
        }

        /// <summary>Turns the gathered state into the ordered list of steps that will run.</summary>
        public static List<TlsRestartStep> BuildSteps(IEnumerable<TlsRestartNodeState> nodeStates)
        {
            // The list is made once so that each of the loops below walks the same nodes.
            List<TlsRestartNodeState> nodes = nodeStates.ToList();
            List<TlsRestartStep> steps = new List<TlsRestartStep>();

            // Execution services come first, one step for each node that reported the service
            // running.
            foreach (TlsRestartNodeState node in nodes.Where(n => n.ExecutionServiceRunning))
                steps.Add(Step(ExecutionPhase, RestartExecutionServiceStep, node.Node, null,
                    "Restarting the NCache Execution Service on " + node.Node));

            // Steps are grouped by node in input order, e.g. node A with caches x and y and node B
            // with x gives: x on A, y on A, x on B.
            foreach (TlsRestartNodeState node in nodes)
                foreach (string cacheName in node.Caches)
                    steps.Add(Step(CachesPhase, RestartCacheStep, node.Node, cacheName,
                        "Restarting " + cacheName + " on " + node.Node));

            foreach (TlsRestartNodeState node in nodes)
                foreach (string cacheName in node.ClientCaches)
                    steps.Add(Step(CachesPhase, StopClientCacheStep, node.Node, cacheName,
                        "Stopping client cache " + cacheName + " on " + node.Node));

            // Every bridge on every node is stopped before any bridge service is restarted.
            foreach (TlsRestartNodeState node in nodes)
                foreach (string bridge in node.Bridges)
                    steps.Add(Step(BridgesPhase, StopBridgeStep, node.Node, bridge,
                        "Stopping bridge " + bridge + " on " + node.Node));

            // A single wait covers all nodes; it is left out when no node has bridges, even if a
            // bridge service restart follows.
            if (nodes.Any(n => n.Bridges.Count > 0))
            {
                TlsRestartStep wait = Step(BridgesPhase, WaitForBridgesStep, null, null,
                    "Waiting for the bridges to stop");
                wait.WaitMilliseconds = BridgeSettleMilliseconds;
                steps.Add(wait);
            }

            // The service is restarted on each node where it runs, even if that node had no
            // bridges.
            foreach (TlsRestartNodeState node in nodes.Where(n => n.BridgeServiceRunning))
                steps.Add(Step(BridgesPhase, RestartBridgeServiceStep, node.Node, null,
                    "Restarting the NCache Bridge Service on " + node.Node));

            foreach (TlsRestartNodeState node in nodes)
                foreach (string bridge in node.Bridges)
                    steps.Add(Step(BridgesPhase, StartBridgeStep, node.Node, bridge,
                        "Starting bridge " + bridge + " on " + node.Node));

            return steps;
        }

        /// <summary>
        /// WaitMilliseconds is left at zero; only the wait step sets it.
        /// </summary>
        private static TlsRestartStep Step(string phase, string kind, string node, string target, string text)
        {
            return new TlsRestartStep { Phase = phase, Kind = kind, Node = node, Target = target, Text = text };
        }

        public static bool IsKnownStep(string kind)
        {
            switch (kind)
            {
                case RestartExecutionServiceStep:
                case RestartCacheStep:
                case StopClientCacheStep:
                case StopBridgeStep:
                case WaitForBridgesStep:
                case RestartBridgeServiceStep:
                case StartBridgeStep:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the step has to be sent to a bridge-service node rather than whichever node is
        /// being walked.
        /// </summary>
        public static bool UsesBridgeService(string kind)
        {
            // These two kinds call connectBridge; restart-bridge-service goes through the cache
            // server instead.
            return kind == StopBridgeStep || kind == StartBridgeStep;
        }

        /// <summary>
        /// Runs one step against one connection. Returns what the server reported for a service
        /// restart, otherwise null.
        /// </summary>
        public static string RunStep(TlsRestartStep step, ICacheServer cacheServer, Func<IBridgeServer> connectBridge, string userId, string password, CacheStarter startCache = null)
        {
            // Only the two service restarts return the server's text; every other kind returns
            // null.
            switch (step.Kind)
            {
                case RestartExecutionServiceStep:
                    return cacheServer.RestartExecutionService(Encrypt(userId), Encrypt(password));

                case RestartCacheStep:
                    // step.Node is passed so that the stop and start contexts name this node only.
                    RestartCacheOnNode(cacheServer, step.Node, step.Target, userId, password, startCache);
                    return null;

                case StopClientCacheStep:
                    // The stop gets a default context with no node or cache details, unlike the
                    // cache restart.
                    cacheServer.StopCache(step.Target, Encrypt(userId), Encrypt(password), false, false,
                        new PostActionContext());
                    return null;

                case StopBridgeStep:
                    // Each bridge step opens its own connection through connectBridge.
                    IBridgeServer bridgeServer = connectBridge();
                    bridgeServer.StopBridge(step.Target, false);
                    return null;

                case WaitForBridgesStep:
                    // Blocks the calling thread for the whole settle time.
                    Thread.Sleep(step.WaitMilliseconds > 0 ? step.WaitMilliseconds : BridgeSettleMilliseconds);
                    return null;

                case RestartBridgeServiceStep:
                    return cacheServer.RestartBridgeService(Encrypt(userId), Encrypt(password));

                case StartBridgeStep:
                    IBridgeServer connection = connectBridge();
                    // Bridge starts use EncryptionUtil.OldEncrypt for the credentials, while the
                    // other calls use Encrypt.
                    connection.StartBridge(step.Target, EncryptionUtil.OldEncrypt(userId), EncryptionUtil.OldEncrypt(password));
                    return null;

                default:
                    // A kind not in the switch throws; IsKnownStep lets a caller check a kind
                    // before running it.
                    throw new ArgumentException("Unknown TLS restart step '" + step.Kind + "'.");
            }
        }

        /// <summary>
        /// Restarts one cache on one node: the stop and the start each take an explicit context
        /// pinned to that node.
        /// </summary>
        private static void RestartCacheOnNode(ICacheServer cacheServer, string node, string cacheName, string userId, string password, CacheStarter startCache)
        {
            // The configuration may be null; both contexts then fall back to a default
            // PostActionContext.
            CacheServerConfig config = cacheServer.GetCacheConfiguration(cacheName);
            NewDom.CacheServerConfig cacheConfig = config != null ? NewDom.DomHelper.convertToNewDom(config) : null;

            PostActionContext shutdownContext = cacheConfig != null
                ? CreatePostActionContext(cacheConfig, node, PostActionsEnum.OnCacheShutdown)
                : new PostActionContext();
            // The stop runs before the start context is built and before the cache is started
            // again.
            cacheServer.StopCache(cacheName, Encrypt(userId), Encrypt(password), false, false, shutdownContext);

            PostActionContext startContext = cacheConfig != null
                ? CreatePostActionContext(cacheConfig, node, PostActionsEnum.OnCacheStarted)
                : new PostActionContext();

            // A given startCache replaces StartCache and gets the old-DOM config together with the
            // encrypted credentials.
            if (startCache != null)
                startCache(cacheServer, cacheName, config, Encrypt(userId), Encrypt(password), startContext);
            else
                cacheServer.StartCache(cacheName, null, Encrypt(userId), Encrypt(password), startContext);
        }

        /// <summary>
        /// Builds a context for one event that lists only the given node in Nodes, while
        /// Cache.CacheNodes holds the IPs of every server in the cache deployment.
        /// </summary>
        public static PostActionContext CreatePostActionContext(NewDom.CacheServerConfig cacheConfig, string node, PostActionsEnum eventType)
        {
            PostActionContext context = new PostActionContext
            {
                EventType = eventType,
                CacheName = cacheConfig.Name,
                Nodes = new List<string> { node },
            };
            context.Cache = new CacheDetails
            {
                Name = cacheConfig.Name,
                Topology = cacheConfig.CacheSettings.CacheTopology.Topology,
                CacheNodes = cacheConfig.CacheDeployment?.Servers?.NodesList?.Cast<NewDom.ServerNode>()
                    .Select(serverNode => serverNode.IP).ToList(),
            };
            return context;
        }

        /// <summary>
        /// Every cache server call that takes credentials gets them through this wrapper.
        /// </summary>
        private static byte[] Encrypt(string value)
        {
            return EncryptionUtil.Encrypt(value);
        }

        /// <summary>
        /// How a single cache is started. When none is given, the cache server starts it.
        /// </summary>
        public delegate void CacheStarter(ICacheServer cacheServer, string cacheName, CacheServerConfig config, byte[] userId, byte[] password, PostActionContext startContext);
    }
}
