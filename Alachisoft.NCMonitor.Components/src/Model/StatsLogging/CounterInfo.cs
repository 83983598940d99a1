/*
 * Plain holder naming a single counter: its node, its instance, whether that instance is a
 * replica, and the counter name.
 */
using System;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.Model.StatsLogging
{
    class CounterInfo
    {
        #region [ Public Properties]
        public String Node { get; set; }
        public String Instance { get; set; }
        public Boolean IsReplica { get; set; }
        public String CounterName { get; set; }
        #endregion

    }
}
