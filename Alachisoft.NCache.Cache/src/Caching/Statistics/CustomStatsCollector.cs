namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>
    /// The cache's collector that publishes its counters to the cache host's metrics publisher. Its
    /// counters wait on the monitoring layer: nothing creates one yet, so the combined collector's
    /// custom slot stays empty.
    /// </summary>
    internal abstract class CustomStatsCollector
    {
    }
}
