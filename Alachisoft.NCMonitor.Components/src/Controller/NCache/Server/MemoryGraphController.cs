/*
 * Converts each server memory counter sample into a graph point. The value is divided by
 * Defines.MB and the point carries the controller's IfStatsSourceIP flag.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    public class MemoryGraphController : LineGraphController
    {



        public override void OnPerfmonStatsCollected(Node node, PerformanceStatistics stats)
        {
            // With no draw handler attached, no point is built. The later null-conditional call
            // covers a handler removed in between.
            if (EventDrawPoint == null) return;

            lock (_synLock)
            {
                GraphEventArgs args = new GraphEventArgs();
                args.Node = node.Address.IpAddress.ToString();
                args.Counter = stats.Name;
                args.Value = stats.Value / Components.Util.Defines.MB;
                //additonal information
                args.IfStatsSourceIP = IfStatsSourceIP;
                EventDrawPoint?.Invoke(this, args);
            }
        }
    }
}
