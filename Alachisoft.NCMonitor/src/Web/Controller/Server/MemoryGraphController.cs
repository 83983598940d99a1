/*
 * Specializes the web line graph for memory counters: samples are plotted in megabytes, and the
 * configured instance is replaced by the cluster name only when it equals a specific constant from
 * Defines.
 */
using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

using Microsoft.Extensions.Logging;

using System;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    internal class MemoryGraphController : LineGraphController
    {
        public override void OnPerfmonStatsCollected(Node node, PerformanceStatistics stats)
        {
            // Samples are dropped without locking when nobody is drawing points.
            if (EventDrawPoint == null) return;

            lock (_synLock)
            {
                GraphEventArgs args = new GraphEventArgs();
                args.Node = node.Address.IpAddress.ToString();
                args.Counter = stats.Name;
                // The raw counter value is divided by Defines.MB so the graph shows megabytes.
                args.Value = (double)(stats.Value / Defines.MB);
                // Uses this controller's own source-IP flag.
                args.IfStatsSourceIP = this.IfStatsSourceIP;
                EventDrawPoint(this, args);
            }
        }

        protected override void GetInstanceName(Components.DOM.Controller.ArgumentConfig argConfig)
        {
            // Any other instance name is kept as configured, unlike the base, which always
            // overwrites it.
            if (argConfig.Instance.Equals(Components.Util.Defines.NCache_Memory_Usage_Instance))
            {
                argConfig.Instance = _clusterManager.Name;
            }
        }
    }
}
