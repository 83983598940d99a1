/*
 * Base controller that links report view widgets to the cluster. It fills a widget's columns from
 * GetNodes, subscribes the widget to node join and leave events, and builds, stores and disposes
 * the per-item StatisticsEventCorrelator objects. GetNodes and RegisterNodeEvents are virtual, so
 * subclasses can change which nodes become columns and which cluster events drive them while
 * RegisterView keeps the same order of steps. RegisterView and RegisterCounter ignore widgets of
 * any other type.
 */
using System.Collections.Generic;


using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Provider;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCMonitor.Components.Controller.NCache
{
    public class ReportViewControllerBase : NCacheController, IReportViewController
    {

        private Dictionary<string, IProvider> _providers = new Dictionary<string, IProvider>();
        private Dictionary<string, IController> _controllers = new Dictionary<string, IController>();

        #region / --- IReportViewController Members ---/

        public void RegisterController()
        {
        }

        /// <summary>
        /// Default column set: the running server nodes reported by the cluster manager.
        /// </summary>
        public virtual List<Node> GetNodes()
        {
            List<Node> nodes = new List<Node>();

            ClusterManager clusterManager = ClusterManager.Instance;
            List<Alachisoft.NCache.Common.Monitoring.ServerNode> runningServerNodes = clusterManager.GetRunningServerNodes();

            nodes = runningServerNodes.ConvertAll<Node>(ConvertToGenericNodeList);

            return nodes;
        }

        public string CacheName
        {
            // Read live from ClusterManager.Instance on every access, while InstanceName below is
            // a constant.
            get { return ClusterManager.Instance.Name; }
        }

        public string InstanceName
        {
            get { return "NCache"; }
        }

        public override void RegisterView(IWidget widget)
        {
            if (widget is ReportViewWidgetFormBase)
            {
                ReportViewWidgetFormBase reportWidget = (ReportViewWidgetFormBase)widget;
                // Events are hooked before the columns are drawn from GetNodes. The widget is then
                // pointed back at this controller.
                RegisterNodeEvents(reportWidget);
                reportWidget.DrawColumns(GetNodes());

                reportWidget.Controller = this;                
            }
        }

        /// <summary>
        /// The node-left and node-joined handlers are detached here, only when the widget is a report view;
        /// each of the widget's correlators is disposed but left in its dictionary.
        /// </summary>
        public override void UnRegisterView(IWidget widget)
        {
            if (widget is ReportViewWidgetFormBase)
            {
                ReportViewWidgetFormBase reportWidget = (ReportViewWidgetFormBase)widget;
                ClusterManager.Instance.OnNodeLeft -= new NodeLeft(reportWidget.OnRemoveNode);
                ClusterManager.Instance.OnNodeJoined -= new NodeJoined(reportWidget.OnNodeJoin);

                foreach (KeyValuePair<ItemConfig, StatisticsEventCorrelator> item in reportWidget.EventCorrelators)
                {
                    item.Value.DisposeWidget();
                }
            }
        }

        public void RegisterCounter(ItemConfig itemConfig, IWidget widget)
        {
            if (!(widget is ReportViewWidgetFormBase))
                return;

            if (itemConfig == null)
                return;

            ReportViewWidgetFormBase reportWidget = (ReportViewWidgetFormBase)widget;

            // One correlator is built for each controller entry whose provider and controller can
            // both be found; entries missing either are skipped silently. Each correlator is
            // stored in the widget under the itemConfig key.
            foreach (ItemControllerConfig item in itemConfig.Controller)
            {
                IProvider provider = ProviderFactory.Instance.GetProvider(item.Provider, false);
                if (provider != null)
                {
                    IController controller = provider.GetController(item.Name, false);
                    if (controller != null)
                    {
                        StatisticsEventCorrelator statEventCorrelator = new StatisticsEventCorrelator(reportWidget);
                        // The correlator is initialized before it is stored, so the widget holds
                        // only correlators already bound to a controller.
                        statEventCorrelator.InitializeCorrelator(itemConfig, controller);
                        reportWidget.EventCorrelators.Add(itemConfig, statEventCorrelator);
                    }
                }
            }
        }

        public void UnRegisterCounter(ItemConfig itemConfig, IWidget widget)
        {
            if (itemConfig == null)
                return;

            // Unlike RegisterCounter, there is no type test here: the widget must be a
            // ReportViewWidgetFormBase or this cast throws InvalidCastException.
            ReportViewWidgetFormBase reportWidget = (ReportViewWidgetFormBase)widget;

            foreach (ItemControllerConfig item in itemConfig.Controller)
            {
                IProvider provider = ProviderFactory.Instance.GetProvider(item.Provider, false);
                if (provider != null)
                {                    
                    IController controller = provider.GetController(item.Name, false);
                    if (controller != null)
                    {
                        StatisticsEventCorrelator statEventCorrelator = new StatisticsEventCorrelator(reportWidget);
                        // Looks up the correlator by itemConfig alone, disposes it, and removes it
                        // from the widget.
                        reportWidget.EventCorrelators[itemConfig].DisposeWidget();
                        reportWidget.EventCorrelators.Remove(itemConfig);
                    }
                }
            }
        }

        #endregion

        #region / -----  --- /

        /// <summary>
        /// Identity converter passed to List.ConvertAll so that node lists can be retyped to
        /// List&lt;Node&gt;.
        /// </summary>
        protected Node ConvertToGenericNodeList(Node serverNode)
        {
            return serverNode;
        }

        /// <summary>
        /// Default wiring follows server nodes joining and leaving. The client view overrides this
        /// to use connect and disconnect events instead.
        /// </summary>
        protected virtual void RegisterNodeEvents(ReportViewWidgetFormBase reportWidget)
        {
            
                ClusterManager.Instance.OnNodeLeft += new NodeLeft(reportWidget.OnRemoveNode);
                ClusterManager.Instance.OnNodeJoined += new NodeJoined(reportWidget.OnNodeJoin);
        }

        #endregion
    }

    
}
