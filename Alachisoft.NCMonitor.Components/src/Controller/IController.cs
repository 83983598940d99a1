using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.Model.Management;

namespace Alachisoft.NCMonitor.Components.Controller
{
    public interface IController
    {
        void Initialize();
        void InitializeWeb(ClusterManager clusterManager);

        /// <summary>
        /// Registers a visual component with the Controller.
        /// </summary>
        /// <param name="widget">Widget to initializie with this controller.</param>
        void RegisterView(IWidget widget);
        void UnRegisterView(IWidget widget);
        /// <summary>
        /// Stops tracking a node that has left the cluster or disconnected. Client controllers send
        /// this to their disconnect handler.
        /// </summary>
        void UnRegisterNode(string cluster,Node node);

        void RegisterController();

        List<GraphEntry> GetStats();
    }
}
