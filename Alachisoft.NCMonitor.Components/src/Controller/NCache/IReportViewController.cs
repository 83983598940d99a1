/*
 * Controller contract for report views that exposes the cache and instance names and the node
 * list, and binds counters to widgets.
 */
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.DOM.Controller;

namespace Alachisoft.NCMonitor.Components.Controller.NCache
{
    public interface IReportViewController : IController
    {
        string CacheName { get; }
        string InstanceName { get; }

        List<Node> GetNodes();

        /// <summary>
        /// Pairs a configured counter item with the widget that shows it; UnRegisterCounter takes
        /// the same pair.
        /// </summary>
        void RegisterCounter(ItemConfig itemConfig, IWidget widget);
        void UnRegisterCounter(ItemConfig itemConfig, IWidget widget);
    }
}
