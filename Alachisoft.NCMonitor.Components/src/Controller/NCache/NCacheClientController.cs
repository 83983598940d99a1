/*
 * Abstract base for controllers that follow client nodes. Initialize runs the base initialization,
 * fetches the client node list from ClusterManager and builds the connect and disconnect
 * delegates. RegisterNodeHandler and UnRegisterNodeHandler attach and detach those delegates on
 * ClusterManager's client events, so Initialize must run before either of them. Subclasses react
 * to clients by overriding the empty virtual handlers.
 */
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.DOM.Controller;

namespace Alachisoft.NCMonitor.Components.Controller.NCache
{
    public abstract class NCacheClientController : NCacheController
    {
        protected List<ClientNode> clientNodes;
        protected ClientConnected _clientconnected;
        protected ClientDisconnected _clientDisconnected;

        public override void Initialize(IControllerArgument[] arguments)
        {
            base.Initialize(arguments);
            // Fetched once here, after base initialization; later connects and disconnects reach
            // subclasses through the handlers.
            clientNodes = ClusterManager.Instance.GetClientNodes();
            // The delegate instances are kept in fields so that removal with -= matches exactly
            // the instances that were added.
            _clientconnected = new ClientConnected(OnClientConnectHandler);
            _clientDisconnected = new ClientDisconnected(OnClientDisconnectHandler);
        }
        /// <summary>
        /// Attaches the handlers for client nodes.
        /// </summary>
        protected override void RegisterNodeHandler()
        {
            ClusterManager.Instance.OnClientConnected += _clientconnected;
            ClusterManager.Instance.OnClientDisconnected += _clientDisconnected;
        }

        /// <summary>
        /// Detatches the handlers for client nodes.
        /// </summary>
        protected override void UnRegisterNodeHandler()
        {
            ClusterManager.Instance.OnClientConnected -= _clientconnected;
            ClusterManager.Instance.OnClientDisconnected -= _clientDisconnected;
        }

        #region Node Event Handlers - Virtual
        protected virtual void OnClientConnectHandler(string cluster, Node node)
        {
        }

        protected virtual void OnClientDisconnectHandler(string cluster, Node node)
        {

        }
        /// <summary>
        /// Unregistering a node is routed to the same path as a client disconnect.
        /// </summary>
        public override void UnRegisterNode(string cluster, Node node)
        {
            OnClientDisconnectHandler(cluster, node);
        }
        #endregion
    }
}
