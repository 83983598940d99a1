namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>The counters of a cache, read by name, as its counter collector keeps them.</summary>
    public interface IStatisticsCounter
    {
        double GetCounterValue(string counterName);
    }
}
