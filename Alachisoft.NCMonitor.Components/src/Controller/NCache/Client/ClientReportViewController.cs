/*
 * Supplies the report view with client machines instead of cache servers. The columns come from
 * the cluster's client list, collapsed to one node per IP address. The widget follows client
 * connects and disconnects rather than server joins and leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.Delegates;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Client
{
    class ClientReportViewController : ReportViewControllerBase
    {
       
        public override List<Node> GetNodes()
        {
            List<Node> nodes = new List<Node>();
          
            ClusterManager clusterManager = ClusterManager.Instance;
            List<Node> clientNodes = clusterManager.GetClientNodes().ConvertAll<Node>(ConvertToGenericNodeList);

            List<Node> distinctClientNodes = new List<Node>();
            List<string> nodeIPs = new List<string>();

            foreach (Node node in clientNodes)
            {
                if (!nodeIPs.Contains(node.Address.IpAddress.ToString()))
                {
                    nodeIPs.Add(node.Address.IpAddress.ToString());
                    distinctClientNodes.Add(node);
                }
            }
            return distinctClientNodes;
        }

        protected override void RegisterNodeEvents(ReportViewWidgetFormBase reportWidget)
        {
            ClusterManager.Instance.OnClientDisconnected += new ClientDisconnected(reportWidget.OnRemoveNode);
            ClusterManager.Instance.OnClientConnected += new ClientConnected(reportWidget.OnNodeJoin);
        }

        public override void UnRegisterView(IWidget widget)
        {
            if (widget is ReportViewWidgetFormBase)
            {
                // Removing freshly built delegates works because C# delegate equality compares
                // target and method. base.UnRegisterView then runs for every widget, report view
                // or not.
                ClusterManager.Instance.OnClientDisconnected -= new ClientDisconnected(((ReportViewWidgetFormBase)widget).OnRemoveNode);
                ClusterManager.Instance.OnClientConnected -= new ClientConnected(((ReportViewWidgetFormBase)widget).OnNodeJoin);
            }
            base.UnRegisterView(widget);
        }
    }
}
