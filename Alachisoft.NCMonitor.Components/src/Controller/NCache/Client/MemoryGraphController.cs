/*
 * Turns each client memory counter sample into a graph point. The value is divided by Defines.MB
 * and the point is tagged with the client's runtime context.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Client
{
    public class MemoryGraphController : LineGraphController
    {


        public override void OnPerfmonStatsCollected(Node node, PerformanceStatistics stats)
        {
            ClientNode cNode = node as ClientNode;
            if (EventDrawPoint == null) return;

            lock (_synLock)
            {
                GraphEventArgs args = new GraphEventArgs();
                args.Node = node.Address.IpAddress.ToString();
                args.Counter = stats.Name;
                args.Value = stats.Value / Components.Util.Defines.MB;
                // Any context other than NCACHE is labelled JvCache. The source-IP flag is set to
                // true for every client point.
                if (cNode.ClientContext == RtContextValue.NCACHE)
                    args.ClientContext = "NCache";
                else
                {
                    args.ClientContext = "JvCache";
                }                
                args.IfStatsSourceIP = true;
                // The null-conditional call covers a handler removed between the early check and
                // this point.
                EventDrawPoint?.Invoke(this, args);
            }
        }
    }
}
