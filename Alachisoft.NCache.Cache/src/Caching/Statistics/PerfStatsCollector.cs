namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>
    /// The cache's collector that writes its counters to Windows performance counters. Its counters
    /// wait on the monitoring layer: nothing creates one yet, so the combined collector's
    /// performance slot stays empty.
    /// </summary>
    internal abstract class PerfStatsCollector
    {
    }
}
