/*
 * Feeds client performance counters to graph widgets: the first graph widget to subscribe triggers
 * token registration with the stats correlators, and the last to leave triggers unregistration.
 * Every token is stored in _dictToken under a key built by dictToken, and this one map decides
 * whether a counter for an IP and context is already registered. Correlator callbacks arrive in
 * OnPerfmonStatsCollected, become GraphEventArgs and go out through the draw-point event. Client
 * connect and disconnect handlers add or remove tokens while widgets stay subscribed, and
 * disconnects are also reported to widgets as node-left events. _synLock serializes registration,
 * node events and dispatch, and the subclasses use the same lock.
 */
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client;
using Alachisoft.NCache.Common;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Client
{
    /// <summary>
    /// Feeds client performance counters to graph widgets. NCACHE clients register one token per
    /// counter and client node. JVCACHE clients are grouped by the IP taken from ClientID and share
    /// one token per counter and IP.
    /// </summary>
    public class LineGraphController : NCacheClientController
    {
        /// <summary>
        /// Shared with subclasses, which take it in their own callbacks and RegisterToken
        /// overrides.
        /// </summary>
        protected object _synLock = new object();

        /// <summary>
        /// Null means no graph widget is subscribed; RegisterView, UnRegisterView and the stats
        /// callbacks use that as their test.
        /// </summary>
        private event DrawPoint _eventDrawPoint;

        /// <summary>
        /// The keys are built by dictToken from the counter, the IP and the client context, so the
        /// same IP can have separate entries for each context.
        /// </summary>
        protected Dictionary<string, CommonStatsCorrelator.RegisterationToken> _dictToken = new Dictionary<string, CommonStatsCorrelator.RegisterationToken>();
        /// <summary>
        /// Created in RegisterToken, passed to every registration, including those made later by
        /// the connect handler, and reset to null in UnRegisterToken.
        /// </summary>
        protected PerfStatsCollected perfmonStatsCollectedcallback;
        /// <summary>
        /// Maps a client IP to the JVCACHE nodes that share it, so RegisterToken can make one
        /// registration per IP.
        /// </summary>
        protected Dictionary<string, List<ClientNode>> clientNodeDict;
        private string _clientIP;
        /// <summary>
        /// Copied from the correlator when a view registers and stamped on each point sent to the
        /// widgets.
        /// </summary>
        protected bool _ifStatsSourceIp;

        /// <summary>
        /// Event that is fired when new graph points are available.
        /// </summary>
        private event DrawPoint OnDrawPoint
        {
            add
            {
                _eventDrawPoint += value;
            }
            remove
            {
                _eventDrawPoint -= value;
            }
        }
        protected virtual event WidgetNodeLeft _eventClientDisconnected;

        /// <summary>
        /// Lets subclasses test for subscribers and invoke the event, as the memory and network
        /// graph controllers do.
        /// </summary>
        protected DrawPoint EventDrawPoint
        {
            get => _eventDrawPoint;
        }

        /// <summary>
        /// Event that is fired when a client node disconnects.
        /// </summary>
        private event WidgetNodeLeft OnClientNodeDisconnected
        {
            add
            {
                _eventClientDisconnected += value;
            }
            remove
            {
                _eventClientDisconnected -= value;
            }
        }

        /// <summary>
        /// clientNodeDict is created once here and emptied only by UnRegisterToken.
        /// </summary>
        public LineGraphController()
        {
            clientNodeDict = new Dictionary<string, List<ClientNode>>();
        }

        /// <summary>
        /// Does nothing when no widget has a node-left handler.
        /// </summary>
        protected void RaiseClientDisconnected(LineGraphController controller, NodeEventArgs nodeEventArgs)
        {
            _eventClientDisconnected?.Invoke(controller, nodeEventArgs);
        }

        public override void RegisterView(IWidget widget)
        {
            if (widget is IGraphWidget)
            {
                IGraphWidget graphWidget = (IGraphWidget)widget;

                // Registration happens only once, when the first graph widget subscribes.
                if (_eventDrawPoint == null)
                    RegisterToken();

                // Added after the null check above; adding it first would make _eventDrawPoint
                // non-null and skip RegisterToken.
                OnDrawPoint += graphWidget.OnDrawPoint;

                // A widget without a node-left handler still receives points but is not told when
                // a client goes.
                if (graphWidget.OnNodeLeft != null)
                    OnClientNodeDisconnected += graphWidget.OnNodeLeft;
            }
            // This is read on every register call, including calls for widgets that are not graph
            // widgets.
            _ifStatsSourceIp = CommonStatsCorrelator.Instance.IfSourceIP;

        }
        public override void UnRegisterView(IWidget widget)
        {
            if (widget is IGraphWidget)
            {
                IGraphWidget graphWidget = (IGraphWidget)widget;

                // Removed before the null test, so tokens are dropped only once the last
                // draw-point handler is gone.
                OnDrawPoint -= graphWidget.OnDrawPoint;
                if (_eventDrawPoint == null)
                    UnRegisterToken();

                if (graphWidget.OnNodeLeft != null)
                    OnClientNodeDisconnected -= graphWidget.OnNodeLeft;
            }
        }

        /// <summary>
        /// The category argument is ignored and the parts are joined without a separator: the
        /// client category, then counter, IP and the context's string form.
        /// </summary>
        protected virtual string dictToken(string category, string counter, string ipAddress, RtContextValue currentcontext)
        {
            return Defines.NCACHE_CLIENT_CATEGORY + counter + ipAddress + currentcontext;
        }

        protected virtual void RegisterToken()
        {
            // The whole pass runs under the lock, so stats callbacks and connect handlers wait
            // until all tokens exist.
            lock (_synLock)
            {
                RegisterNodeHandler();
                perfmonStatsCollectedcallback = new PerfStatsCollected(OnPerfmonStatsCollected);

                // For each argument, NCACHE nodes are registered one by one, while JVCACHE nodes
                // are first grouped and then registered once per IP.
                foreach (var arg in argumentConfig)
                {

                    // An empty instance for the client category falls back to the cluster name.
                    // This changes the shared argument config in place.
                    if ((arg.Category == Defines.NCACHE_CLIENT_CATEGORY) && arg.Instance == "")
                        arg.Instance = ClusterManager.Instance.Name;

                    foreach (var node in clientNodes)
                    {
                        //CommonCounters --->
                        if (node.ClientContext == RtContextValue.NCACHE)
                        {
                            // When two NCACHE nodes share an IP, the first one registers each
                            // counter and the second finds the key already present.
                            if (!_dictToken.ContainsKey(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, node.Address.IpAddress.ToString(), node.ClientContext)))
                            {
                                CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(node
                                                                                  , arg.Instance, arg.Counter, arg.Category, perfmonStatsCollectedcallback, node.ClientContext, ClusterManager.Instance);
                                _dictToken.Add(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, node.Address.IpAddress.ToString(), node.ClientContext), token);
                            }
                        }
                        //ClientCounters --->
                        else if (node.ClientContext == RtContextValue.JVCACHE)
                        {
                            // JVCACHE nodes are only grouped here. They are registered per IP in
                            // the client part below, after every node has been seen.
                            string ip = GetClientIp(node);
                            List<ClientNode> nodes;
                            // clientNodeDict is not cleared between arguments, so the same node is
                            // added to its IP's list once for every argument.
                            if (clientNodeDict.TryGetValue(ip, out nodes))
                            {
                                nodes.Add(node);
                            }
                            else
                            {
                                clientNodeDict.Add(ip, new List<ClientNode> { node });
                            }
                        }
                    }
                    //Client Part 
                    if (clientNodeDict.Count != 0)
                    {
                        // Each registration receives the whole list of nodes at that IP.
                        foreach (string ip in clientNodeDict.Keys)
                        {
                            CommonStatsCorrelator.RegisterationToken registrationtoken;
                            List<ClientNode> nodes = clientNodeDict[ip];
                            // The key carries the JVCACHE context, so it cannot collide with an
                            // NCACHE key for the same IP and counter.
                            if (!_dictToken.ContainsKey(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, ip, RtContextValue.JVCACHE)))
                            {
                                registrationtoken = PerfmonClientStatsCorrelator.Instance.RegisterForPerfmonStats(nodes
                                       , arg.Instance, arg.Counter, arg.Category, perfmonStatsCollectedcallback, RtContextValue.JVCACHE);
                                _dictToken.Add(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, ip, RtContextValue.JVCACHE), registrationtoken);
                            }
                        }
                    }
                }
            }
        }

        protected virtual void UnRegisterToken()
        {
            // This clears the dictionary outside the lock, while a register or connect that runs
            // at the same time may still be using it.
            clientNodeDict.Clear();

            lock (_synLock)
            {
                // Node handlers are unhooked before the tokens go, so the connect handler cannot
                // add tokens during teardown.
                UnRegisterNodeHandler();

                // Each token is unregistered through its own correlator, and then again through
                // the client correlator.
                foreach (CommonStatsCorrelator.RegisterationToken regToken in _dictToken.Values)
                {
                    regToken.Correlator.UnregsiterForPerfmonStats(regToken, ClusterManager.Instance);
                }

                foreach (CommonStatsCorrelator.RegisterationToken regToken in _dictToken.Values)
                {
                    PerfmonClientStatsCorrelator.Instance.UnregsiterForPerfmonStats(regToken, ClusterManager.Instance);
                }
                // Cleared after both loops, because changing a dictionary while a foreach
                // enumerates its Values throws InvalidOperationException.
                _dictToken.Clear();
                perfmonStatsCollectedcallback = null;
            }
        }

        /// <summary>
        /// Readings for nodes that are not ClientNode are ignored.
        /// </summary>
        public virtual void OnPerfmonStatsCollected(Node cNode, PerformanceStatistics stats)
        {
            ClientNode node = cNode as ClientNode;

            if (node != null)
            {
                // Readings that arrive after the last widget has unsubscribed are dropped.
                if (_eventDrawPoint == null)
                    return;

                lock (_synLock)
                {
                    GraphEventArgs eventArgs = new GraphEventArgs();

                    // NCACHE points take the IP from the node address; for contexts other than the
                    // two handled here, Node and ClientContext are left unset.
                    if (node.ClientContext == RtContextValue.NCACHE)
                    {
                        eventArgs.Node = node.Address.IpAddress.ToString();
                        eventArgs.ClientContext = "NCache";
                    }
                    else if (node.ClientContext == RtContextValue.JVCACHE)
                    {
                        // JVCACHE points are keyed by the IP taken from ClientID, which matches
                        // the grouping used when registering.
                        eventArgs.Node = GetClientIp((Node)node);
                        eventArgs.ClientContext = "JvCache";
                    }

                    eventArgs.IfStatsSourceIP = _ifStatsSourceIp;
                    eventArgs.Counter = stats.Name;
                    // The value is passed on unchanged; subclasses such as the memory graph
                    // convert units in their own override.
                    eventArgs.Value = stats.Value;
                    _eventDrawPoint?.Invoke(this, eventArgs);
                }
            }
        }

        #region NodeEvent Handlers
        /// <summary>
        /// Registers a newly connected client for every argument whose key is not yet in
        /// _dictToken, under the lock used by RegisterToken.
        /// </summary>
        protected override void OnClientConnectHandler(string cluster, Node cNode)
        {
            ClientNode node = cNode as ClientNode;
            lock (_synLock)
            {
                if (node != null)
                {
                    if (node.ClientContext == RtContextValue.JVCACHE)
                    {
                        var clientIP = GetClientIp(node);

                        foreach (var arg in argumentConfig)
                        {
                            // A JVCACHE process at an IP that already has this counter shares the
                            // existing token.
                            if (_dictToken.ContainsKey(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, clientIP, RtContextValue.JVCACHE)))
                                continue;
                            // The token is created from a one-node list holding only the new
                            // client.
                            CommonStatsCorrelator.RegisterationToken token = PerfmonClientStatsCorrelator.Instance.RegisterForPerfmonStats(new List<ClientNode>() { node }
                            , arg.Instance, arg.Counter, arg.Category, perfmonStatsCollectedcallback, RtContextValue.JVCACHE);
                            // A token for this counter and IP is registered only once and then shared.
                            _dictToken.Add(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, clientIP, RtContextValue.JVCACHE), token);
                        }

                    }
                    else
                    {
                        // Any context other than JVCACHE lands here; the key always uses NCACHE,
                        // while the registration passes the node's own context.
                        foreach (var arg in argumentConfig)
                        {
                            if (!_dictToken.ContainsKey(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, node.Address.IpAddress.ToString(), RtContextValue.NCACHE)))
                            {

                                CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(node
                                    , arg.Instance, arg.Counter, arg.Category, perfmonStatsCollectedcallback, node.ClientContext, ClusterManager.Instance);
                                _dictToken.Add(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, node.Address.IpAddress.ToString(), RtContextValue.NCACHE), token);

                            }
                        }
                    }
                }
            }
        }

        protected override void OnClientDisconnectHandler(string cluster, Node cNode)
        {
            ClientNode node = cNode as ClientNode;
            lock (_synLock)
            {
                if (node != null)
                {
                    if (node.ClientContext == RtContextValue.NCACHE)
                    {
                        foreach (var arg in argumentConfig)
                        {

                            if (_dictToken.ContainsKey(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, node.Address.IpAddress.ToString(), RtContextValue.NCACHE)))
                            {
                                CommonStatsCorrelator.RegisterationToken registrationToken;
                                if (_dictToken.TryGetValue(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, node.Address.IpAddress.ToString(), RtContextValue.NCACHE), out registrationToken))
                                {
                                    // Unregistered through the common correlator that created it
                                    // in RegisterToken or the connect handler.
                                    CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(registrationToken, ClusterManager.Instance);
                                    // Removing the key lets a later connect from the same IP
                                    // register the counter again.
                                    _dictToken.Remove(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, node.Address.IpAddress.ToString(), RtContextValue.NCACHE));
                                    NodeEventArgs eventArgs = new NodeEventArgs();
                                    {
                                        eventArgs.Node = node;
                                        eventArgs.Counter = arg.Counter;
                                        eventArgs.ClientContext = "NCache";
                                    }
                                    // Widgets receive one notice per counter removed, each naming
                                    // the node and counter.
                                    if (_eventClientDisconnected != null)
                                    {
                                        _eventClientDisconnected(this, eventArgs);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // JVCACHE tokens are keyed by the IP from ClientID, not by the node
                        // address.
                        string ip = GetClientIp(node);
                        foreach (var arg in argumentConfig)
                        {
                            CommonStatsCorrelator.RegisterationToken registrationToken;
                            // A counter with no token for this IP is skipped and raises no notice.
                            if (_dictToken.TryGetValue(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, ip, RtContextValue.JVCACHE), out registrationToken))
                            {
                                string address = GetClientIp(node);
                                // The cluster manager keeps JVCACHE clients by address and reports
                                // one as disconnected only once no client at that address is left
                                // on any server, so no client process of this address remains.
                                int counter = 0;
                                CommonStatsCollectorBase rootCollector;

                                if (PerfmonClientStatsCorrelator.Instance.TryGetStatsCollector(PerfmonClientStatsCorrelator.Instance.Id(address, arg.Category, arg.Counter, arg.Instance), out rootCollector))
                                {
                                    PerfmonClientStatsCollector collector = (PerfmonClientStatsCollector)rootCollector;
                                }

                                // Last client process leaving - remove token and unsubscribe
                                if (counter == 0)
                                {
                                    // JVCACHE tokens are unregistered through the client
                                    // correlator that created them.
                                    PerfmonClientStatsCorrelator.Instance.UnregsiterForPerfmonStats(registrationToken, ClusterManager.Instance);
                                    _dictToken.Remove(dictToken(Defines.NCACHE_CLIENT_CATEGORY, arg.Counter, ip, RtContextValue.JVCACHE));

                                    // Notify UI to remove widget line for this ClientContext/IpAddress
                                    NodeEventArgs eventArgs = new NodeEventArgs();
                                    {
                                        eventArgs.Node = node;
                                        eventArgs.Counter = arg.Counter;
                                        eventArgs.ClientContext = "JvCache";
                                    }
                                    RaiseClientDisconnected(this, eventArgs);
                                }
                            }
                        }
                    }
                }
            }
        }
        public string GetClientIp(Node clientNode)
        {
            return _clientIP = ((ClientNode)clientNode).ClientID.Split(':')[1];
        }
        /// <summary>
        /// Same split on a raw ClientID string, without storing the result.
        /// </summary>
        public string GetClientIp(string ClientId)
        {
            return ClientId.Split(':')[1];
        }
        #endregion
    }
}
