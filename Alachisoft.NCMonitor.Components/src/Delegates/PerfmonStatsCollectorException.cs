/*
 * Declares a callback signature receiving a Node, its PerformanceStatistics, and the Exception
 * that accompanies them.
 */
using System;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void PerfmonStatsCollectorException(Node node, PerformanceStatistics perfmonStats, Exception exception);
}
