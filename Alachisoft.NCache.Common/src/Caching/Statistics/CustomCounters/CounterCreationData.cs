using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Common.Caching.Statistics.CustomCounters
{
    /// <summary>The definition of an in-process counter: its name, help text and kind.</summary>
    public class CounterCreationData
    {
        public CounterCreationData(string counterName, string counterHelp, CounterType counterType, bool isBaseCounter)
        {
            CounterName = counterName;
            CounterHelp = counterHelp;
            CounterType = counterType;
            IsBaseCounter = isBaseCounter;
        }

        public string CounterName { get; private set; }

        public string CounterHelp { get; private set; }

        public CounterType CounterType { get; private set; }

        /// <summary>True for the base entry that follows an average counter.</summary>
        public bool IsBaseCounter { get; private set; }
    }
}
