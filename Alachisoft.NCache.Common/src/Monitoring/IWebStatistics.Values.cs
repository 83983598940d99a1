using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>The counter values the web manager reads in one call (kept apart from the monitor's linked copy of the interface).</summary>
    public partial interface IWebStatistics
    {
        /// <summary>The counters given, each with its current value for the named instance.</summary>
        List<PerfmonCounterDetails> GetPerfmonValues(List<PerfmonCounterDetails> counters, string instanceName);
    }
}
