/*
 * Declares a callback signature pairing a Node with its PerformanceStatistics object.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void PerfStatsCollected(Node node, PerformanceStatistics perfStats);
}
