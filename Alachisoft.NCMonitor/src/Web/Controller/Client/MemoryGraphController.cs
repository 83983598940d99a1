/*
 * Turns each collected client memory counter sample into a graph point in megabytes, while
 * registration and node tracking come from the web line graph controller.
 */
using Alachisoft.NCache.Common.Monitoring;



using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Web.Controller.Client
{
    internal class MemoryGraphController : LineGraphController
    {




        /// <summary>
        /// draws the collected memory counter value in megabytes
        /// </summary>
        public override void OnPerfmonStatsCollected(Node node, PerformanceStatistics stats)
        {
            // With no draw listener, the sample is dropped before the lock is taken.
            if (EventDrawPoint == null)
            {
                return;
            }

            lock (this._synLock)
            {
                GraphEventArgs e = new GraphEventArgs();
                e.Node = node.Address.IpAddress.ToString();
                e.Counter = stats.Name;
                // Dividing the raw counter by Defines.MB gives the megabyte figure that is drawn.
                e.Value = (double)(stats.Value / Components.Util.Defines.MB);
                e.ClientContext = "NCacheWeb";

                // Memory points always flag the stats source as an IP.
                e.IfStatsSourceIP = true;

                EventDrawPoint(this, e);
            }
        }
    }
}
