using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.Model.SystemEvents;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    /// <summary>
    /// Server specific controller. It hooks the event handler to ClusterManager and updates the
    /// list of server nodes. Server specific controller should derive from this class.
    /// </summary>
    public abstract class NCacheServerController : NCacheController
    {
        #region 	< ServerNodeController >

        /// <summary>
        /// A snapshot of running nodes taken at Initialize; later changes arrive only through the
        /// join and leave handlers.
        /// </summary>
        protected List<ServerNode> serverNodes;
        protected NodeJoined _nodeJoined;
        protected NodeLeft _nodeLeft;
        protected NodeRemovedFromCluster _nodeRemoved;

        #region 	< Initialize() >
        /// <summary>
        /// Initiliaze the NCacheServerController.
        /// </summary>
        public override void Initialize(IControllerArgument[] arguments)
        {
            // Delegates are created once here and reused, so the -= in UnRegisterNodeHandler
            // removes the same instances that += added.
            base.Initialize(arguments);
            serverNodes = ClusterManager.Instance.GetRunningServerNodes();
            _nodeJoined = new NodeJoined(OnNodeJoinedHandler);
            _nodeLeft = new NodeLeft(OnNodeLeftHandler);
        }

        #endregion

        #region 	< RegisterNodeHandler() >

        /// <summary>
        /// Register methods to the server node events.
        /// </summary>
        protected virtual void RegisterNodeHandler()
        {
            // Not idempotent: each call adds another subscription, so callers invoke it only when
            // the first widget registers.
            ClusterManager.Instance.OnNodeJoined += _nodeJoined;
            ClusterManager.Instance.OnNodeLeft += _nodeLeft;
        }

        #endregion

        #region 	< UnRegisterNodeHandler() >

        /// <summary>
        /// Unregister methods from the server node events.
        /// </summary>
        protected virtual void UnRegisterNodeHandler()
        {
            ClusterManager.Instance.OnNodeJoined -= _nodeJoined;
            ClusterManager.Instance.OnNodeLeft -= _nodeLeft;
        }

        #endregion

        #region 	< OnNodeJoinedHandler(cluster, node) >

        /// <summary>
        /// Event Handler for whenever a new node in the running cluster joins.
        /// </summary>
        /// <param name="cluster">Name of the cache.</param>	
        /// <param name="node">Inofrmation about the node.</param>		
        protected virtual void OnNodeJoinedHandler(string cluster, Node node) { }

        #endregion

        #region 	< OnNodeLeftHandler(cluster, node) >

        /// <summary>
        /// Event Handler for whenever a node in the running cluster renounce membership.
        /// </summary>
        /// <param name="cluster">Name of the cache.</param>	
        /// <param name="node">Inofrmation about the node.</param>		
        protected virtual void OnNodeLeftHandler(string cluster, Node node) { }

        #endregion

        #region 	< UnRegisterNode(cluster, node) >

        /// <summary>
        /// Event Handler for whenever a node in the running cluster renounce membership.
        /// </summary>
        /// <param name="cluster">Name of the cache.</param>	
        /// <param name="node">Inofrmation about the node.</param>		
        public override void UnRegisterNode(string cluster, Node node)
        {
            // Treats an external node removal the same as a node leaving, so subclasses release
            // that node's tokens.
            OnNodeLeftHandler(cluster, node);
        }
        #endregion
        #endregion
    }
}
