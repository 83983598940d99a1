/*
 * Feeds line-graph widgets with performance counter values. The first graph widget to register
 * triggers one perfmon registration token per configured counter and running server node. Each
 * sample that comes back through OnPerfmonStatsCollected becomes a GraphEventArgs and is raised on
 * the draw-point event. When the last draw-point handler is removed, every token and the
 * node-event subscription are released. Cluster join and leave notifications add tokens for a new
 * node, or drop a departed node's tokens and raise the node-left event. Token bookkeeping and
 * event raising all lock _synLock.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    public class LineGraphController : NCacheServerController
    {
        /// <summary>
        /// Counter name compared against each incoming sample's name; a match sets _debuggingStats.
        /// It is static, so one value is shared by every instance.
        /// </summary>
        public static string DebugCounter = null;
        public bool _debuggingStats = false;
        /// <summary>
        /// Passed to every RegisterForPerfmonStats call. RegisterToken creates it before any
        /// CreateTask runs, and UnRegisterToken sets it back to null.
        /// </summary>
        protected PerfStatsCollected perfmonStatsCollectedcallback;
        /// <summary>
        /// Refreshed from CommonStatsCorrelator on every RegisterView call and copied onto each
        /// GraphEventArgs.
        /// </summary>
        protected bool _ifStatsSourceIp = false;
        /// <summary>
        /// Shared by token creation, token removal, node join/leave handling and sample delivery so
        /// these never interleave.
        /// </summary>
        protected object _synLock = new object();
        /// <summary>
        /// Perfmon Registeration Token
        /// </summary>
        protected Dictionary<string, CommonStatsCorrelator.RegisterationToken> _dictToken = new Dictionary<string, CommonStatsCorrelator.RegisterationToken>();

        /// <summary>
        /// Draw Point event handler
        /// </summary>
        protected virtual event DrawPoint _eventDrawPoint;
        protected virtual event WidgetNodeLeft _eventClusterNodeLeft;
        /// <summary>
        /// Wraps the backing field so RegisterView and UnRegisterView can test _eventDrawPoint for
        /// null to detect the first and last subscriber.
        /// </summary>
        protected virtual event DrawPoint OnDrawPoint
        {
            add { _eventDrawPoint += value; }
            remove { _eventDrawPoint -= value; }
        }
        protected virtual DrawPoint EventDrawPoint
        {
            get { return _eventDrawPoint; }
        }

        protected event WidgetNodeLeft OnClusterNodeLeft
        {
            add { _eventClusterNodeLeft += value; }
            remove { _eventClusterNodeLeft -= value;}
        }
        protected WidgetNodeLeft EventWidgetNodeLeft
        {
            get { return _eventClusterNodeLeft; }

        }
        

        protected bool IfStatsSourceIP
        {
            get { return _ifStatsSourceIp; }
            set { _ifStatsSourceIp = value; }
        }

        /// <summary>
        /// Tokens are registered only while no draw-point handler exists, which means only for the
        /// first graph widget; later widgets just subscribe and share the same tokens. A non-graph
        /// widget adds nothing but still refreshes the source-IP flag.
        /// </summary>
        public override void RegisterView(IWidget widget)
        {
            if (widget is IGraphWidget)
            {
                IGraphWidget graphWidget = (IGraphWidget)widget;
                // This check must run before the subscription below; with the order reversed, the
                // handler would never be null and no token would ever be registered.
                if (_eventDrawPoint == null)
                {
                    RegisterToken();
                }

                OnDrawPoint += graphWidget.OnDrawPoint;

                if (graphWidget.OnNodeLeft != null)
                    OnClusterNodeLeft += graphWidget.OnNodeLeft;
            }
            _ifStatsSourceIp = CommonStatsCorrelator.Instance.IfSourceIP;
                
        }

        /// <summary>
        /// The handler is removed first so the null check can tell that the last graph widget is
        /// gone, and only then are all tokens released.
        /// </summary>
        public override void UnRegisterView(IWidget widget)
        {
            if (widget is IGraphWidget)
            {
                IGraphWidget graphWidget = (IGraphWidget)widget;
                OnDrawPoint -= graphWidget.OnDrawPoint;

                if (graphWidget.OnNodeLeft != null)
                    OnClusterNodeLeft -= graphWidget.OnNodeLeft;
                if (_eventDrawPoint == null)
                {
                    UnRegisterToken();
                }
            }
        }

        #region < RegisterToken & CreateTask >


        /// <summary>
        /// Register token on perfmon stats
        /// </summary>
        protected virtual void RegisterToken()
        {
            lock (_synLock)
            {
                // Join and leave events are hooked first, so nodes that join afterwards get tokens
                // through OnNodeJoinedHandler.
                RegisterNodeHandler();

                // Register token on Perfmonstats
                perfmonStatsCollectedcallback = new PerfStatsCollected(OnPerfmonStatsCollected);

                // Configured Counters - maintain token for each counter;
                // serialize in each task.
                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    // An empty instance is filled with the cluster name on the shared config
                    // object itself, so later CreateTask calls from node joins see the filled
                    // value.
                    if (String.IsNullOrEmpty(argConfig.Instance))
                    {
                        argConfig.Instance = ClusterManager.Instance.Name;                        
                    }
                    // For each cluster create a task
                    foreach (ServerNode node in serverNodes)
                    {
                        // Called for every counter and node pair; CreateTask's key check keeps an
                        // existing pair from being registered twice.
                        CreateTask(node, argConfig);
                    }
                }
            }
        }

        /// <summary>
        /// Node events are unhooked before the tokens are released, so a join cannot add new tokens
        /// to the dictionary once it has been emptied.
        /// </summary>
        protected virtual void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();                
                foreach (CommonStatsCorrelator.RegisterationToken token in _dictToken.Values)
                {
                    CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, ClusterManager.Instance);
                }
                _dictToken.Clear();
                perfmonStatsCollectedcallback = null;
            }
        }

        protected virtual void CreateTask(ServerNode serverNode, ArgumentConfig argConfig)
        {
            {
                
                CommonStatsCorrelator.RegisterationToken token;
                if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()))
                {
                    if (serverNode.IsReplica == true)
                    {
                        ServerNode replicaNode = new ServerNode();
                        replicaNode = serverNode;
                        replicaNode.Name = serverNode.Address.IpAddress.ToString() + "-replica";
                        // The suffixed key limits the replica registration to one token per
                        // counter and IP.
                        if (!_dictToken.ContainsKey(argConfig.Counter + replicaNode.Address.IpAddress.ToString() + "-replica"))
                        {
                            token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(replicaNode, argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback,argConfig.CacheRuntimeContextValue, ClusterManager.Instance);
                            _dictToken.Add(argConfig.Counter + replicaNode.Address.IpAddress.ToString() + "-replica", token);
                        }
                    }
                }
                else
                {
                    token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, ClusterManager.Instance);
                    _dictToken.Add(argConfig.Counter + serverNode.Address.IpAddress.ToString(), token);
                }
            }
        }
        #endregion

        #region < OnPerfmonStatsCollected & DrawPoint >

        /// <summary>
        /// Runs once per collected counter sample. The debug-name check happens before the early
        /// return, so it runs even when no widget is listening. Inside the lock, the node IP,
        /// counter name, value and replica flag are packed into a GraphEventArgs. The replica flag
        /// is set only when the node is a ServerNode marked as a replica.
        /// </summary>
        public virtual void OnPerfmonStatsCollected(Node node, PerformanceStatistics stats)
        {
            if (DebugCounter != null && stats.Name != null && string.Compare(stats.Name, DebugCounter) == 0)
            {
                _debuggingStats = true;
            }

            // This check happens before taking the lock, so samples that arrive with no
            // subscribers cost no locking.
            if (_eventDrawPoint == null)
                return;


            // Prepare Event Argument
            lock (_synLock)
            {
                GraphEventArgs eventArgs = new GraphEventArgs();
                eventArgs.IfStatsSourceIP = _ifStatsSourceIp;
                eventArgs.Node = node.Address.IpAddress.ToString();
                eventArgs.Counter = stats.Name;
                eventArgs.Value = stats.Value;

                ServerNode serverNode = node as ServerNode;
                if (serverNode != null)
                {
                    if (serverNode.IsReplica == true)
                    {
                        eventArgs.IsReplica = true;

                    }
                }
                // The delegate is copied to a local because UnRegisterView removes handlers
                // without taking _synLock.
                DrawPoint handler = _eventDrawPoint;
                if (handler != null)
                    handler(this, eventArgs);
            }
        }

        /// <summary>
        /// Lets subclasses raise the draw-point event with arguments they build themselves; unlike
        /// OnPerfmonStatsCollected, it does not take the lock.
        /// </summary>
        protected void DrawPoint(GraphEventArgs args)
        {
            _eventDrawPoint?.Invoke(this, args);
        }
        #endregion

        #region < Node Fail-Over and Fail-Back>

        /// <summary>
        /// A joining node gets a token for every configured counter. The join is ignored if no
        /// argument config has been set yet. The cast throws if the event supplies a node that is
        /// not a ServerNode.
        /// </summary>
        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            if (argumentConfig != null)
            {
                lock (_synLock)
                {
                    ServerNode serverNode = (ServerNode)node;
                    foreach (ArgumentConfig argConfig in argumentConfig)
                    {
                        CreateTask(serverNode, argConfig);
                    }
                }
            }
        }


        /// <summary>
        /// Replica nodes return immediately, so their "-replica" tokens stay registered until
        /// UnRegisterToken. For every counter that holds a token for this IP, the token is
        /// unregistered and its key removed, and a node-left event carrying the node and the
        /// counter is raised. That means one event per counter.
        /// </summary>
        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;
                if (serverNode.IsReplica)
                    return;

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    CommonStatsCorrelator.RegisterationToken list;
                    if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()) && _dictToken.TryGetValue(argConfig.Counter + serverNode.Address.IpAddress.ToString(), out list))
                    {
                        CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(list, ClusterManager.Instance);
                        _dictToken.Remove(argConfig.Counter + serverNode.Address.IpAddress.ToString());

                        NodeEventArgs args = new NodeEventArgs();
                        args.Node = serverNode;
                        args.Counter = argConfig.Counter;

                        if (_eventClusterNodeLeft != null)
                        {
                            _eventClusterNodeLeft(this, args);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lets subclasses raise the node-left event outside the token-removal path.
        /// </summary>
        protected void RaiseClusterNodeLeftEvent(NodeEventArgs args)
        {
            if (_eventClusterNodeLeft != null)
            {
                _eventClusterNodeLeft(this, args);
            }
        }
        #endregion
    }
}
