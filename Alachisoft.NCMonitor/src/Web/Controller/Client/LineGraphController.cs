/*
 * Tracks performance counters of web-context client nodes and turns them into line graph data for
 * the web monitor. Initialize stores the counter configs. RegisterToken hooks the cluster
 * manager's client connect and disconnect events, then registers one perfmon subscription with
 * CommonStatsCorrelator for each counter and client IP, keeping each token in _dictToken. The
 * connect and disconnect handlers add or drop those subscriptions as clients come and go, and they
 * tell the WebStatsReceiver which nodes to show. GetStats returns whatever that receiver has
 * gathered. _clusterManager and _statsReceiver must be assigned before registration, and every
 * token map change happens under _synLock.
 */
#region Alachisoft

using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;



using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
#endregion

namespace Alachisoft.NCMonitor.Web.Controller.Client
{
    /// <summary>
    /// Performance Controller for Web Client. This handles all the performance monitor events and collections. It is passed to MVC.
    /// </summary>
    public class LineGraphController : Components.Controller.NCache.Client.LineGraphController
    {        
        /// <summary>
        ///cluster manager refrence. used for polling
        /// </summary>
        public ClusterManager _clusterManager = null;

        /// <summary>
        /// Raised once for each removed counter token when a web-context client disconnects, while
        /// _synLock is still held.
        /// </summary>
        protected override event WidgetNodeLeft _eventClientDisconnected;

        /// <summary>
        /// Hears node joins and leaves by IP string and supplies the points GetStats returns; the
        /// handlers call it without a null check, so it must be set before client events arrive.
        /// </summary>
        internal WebStatsReceiver _statsReceiver;

        /// <summary>
        /// sets the counter arguments of this controller
        /// </summary>
        public override void Initialize(Components.DOM.Controller.IControllerArgument[] arguments)
        {
            // The array cast needs the runtime array type to be ArgumentConfig[]; any other array
            // type throws InvalidCastException.
            this.argumentConfig = (ArgumentConfig[])arguments;            
        }
        
        /// <summary>
        /// registers for all the custom counters
        /// </summary>
        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                // Handlers are bound before tokens are made, so a client connecting during the
                // loop waits on _synLock and then finds existing keys through the ContainsKey
                // check.
                this.RegisterNodeHandler();
                // OnPerfmonStatsCollected is overridable, so this delegate reaches a subclass
                // override such as the memory graph's.
                this.perfmonStatsCollectedcallback = new PerfStatsCollected(this.OnPerfmonStatsCollected);

                foreach (ArgumentConfig config in this.argumentConfig)
                {
                    // Client-category counters are read under an instance named after the cluster,
                    // so those configs are rewritten to _clusterManager.Name; other categories
                    // keep their configured instance.
                    if (config.Category == Components.Util.Defines.NCACHE_CLIENT_CATEGORY)
                    {
                        config.Instance = _clusterManager.Name;
                    }

                    // Keys combine category, counter, client IP and context, giving one token per
                    // counter per client address.
                    foreach (ClientNode clientNode in this.clientNodes)
                    {

                        // This check builds its key with NCACHEWEB, the same context the add
                        // below uses, so the two keys match.
                        if (!_dictToken.ContainsKey(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB)))
                        {
                            CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(clientNode, config.Instance, config.Counter, config.Category, this.perfmonStatsCollectedcallback, Alachisoft.NCache.Common.RtContextValue.NCACHEWEB, _clusterManager);
                            this._dictToken.Add(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB), token);

                            // Sits inside the check, so the receiver hears of a node only when a
                            // new token was made for it, once for each such token.
                            _statsReceiver.OnNodeJoinedHandler(clientNode.Address.IpAddress.ToString()); 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// returns the stats object
        /// </summary>
        public override List<GraphEntry> GetStats()
        {
            // With no receiver, a fresh empty list is returned rather than null.
            if (_statsReceiver == null)
            {
                return new List<GraphEntry>();
            }
            else
            {
                return _statsReceiver.GetStats();
            }
        }

        /// <summary>
        /// listens to client connect event for the given node
        /// </summary>
        protected override void OnClientConnectHandler(string cluster, Node cNode)
        {
            // The as-cast yields null for non-client nodes, which are then ignored.
            ClientNode clientNode = cNode as ClientNode;
            lock (this._synLock)
            {
                if (clientNode == null)
                {
                    return;
                }


                // Client-category configs carry the cluster name that RegisterToken wrote into
                // Instance.
                foreach (ArgumentConfig config in this.argumentConfig)
                {
                    if (!this._dictToken.ContainsKey(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB)))
                    {
                        CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(clientNode, config.Instance, config.Counter, config.Category, this.perfmonStatsCollectedcallback, Alachisoft.NCache.Common.RtContextValue.NCACHEWEB,_clusterManager);
                        this._dictToken.Add(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB), token);
                    }
                }
            }

            // Runs outside the lock, for every client node, even when all its tokens already
            // existed.
            _statsReceiver.OnNodeJoinedHandler(cNode.Address.IpAddress.ToString());
        }

        /// <summary>
        /// listens to client disconnect event for the given node
        /// </summary>
        protected override void OnClientDisconnectHandler(string cluster, Node cNode)
        {
            ClientNode clientNode = cNode as ClientNode;
            lock (this._synLock)
            {
                if (clientNode == null)
                {
                    return;
                }

                // Tokens are dropped only for clients whose context is unset or NCACHEWEB; any
                // client still reaches the leave notice below.
                if (clientNode.ClientContext == default(Alachisoft.NCache.Common.RtContextValue) || clientNode.ClientContext == Alachisoft.NCache.Common.RtContextValue.NCACHEWEB)
                {
                    foreach (ArgumentConfig config in this.argumentConfig)
                    {
                        CommonStatsCorrelator.RegisterationToken token;

                        if (this._dictToken.ContainsKey(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB)))
                        {
                            // The token is fetched so it can be handed back to the correlator
                            // before its entry is removed.
                            if (this._dictToken.TryGetValue(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB), out token))
                            {
                                CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, _clusterManager);
                                this._dictToken.Remove(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB));

                                NodeEventArgs eventArgs = new NodeEventArgs();
                                eventArgs.Node = clientNode;
                                eventArgs.Counter = config.Counter;
                                eventArgs.ClientContext = "NCacheWeb";

                                if (_eventClientDisconnected != null)
                                {
                                    // Listeners get one event for each removed counter token, not
                                    // one per client.
                                    _eventClientDisconnected(this, eventArgs);
                                }
                            }
                        }
                    }
                }
            }

            // Outside the lock, and reached whatever the client's context or whether any token was
            // held.
            _statsReceiver.OnNodeLeftHandler(cNode.Address.IpAddress.ToString());
        }

        /// <summary>
        /// registers node event handlers
        /// </summary>
        protected override void RegisterNodeHandler()
        {
            // Binds the base class's delegate fields to the cluster manager's client events.
            _clusterManager.OnClientConnected += this._clientconnected;
            _clusterManager.OnClientDisconnected += this._clientDisconnected;
        }
    }
}
