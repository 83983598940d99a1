/*
 * Declares queries for performance counters that narrow step by step from an address to
 * categories, instances and counter names, plus bulk reads of counter values.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.PremiseProvider.Interfaces
{
    /// <summary>
    /// This is a common abstraction generic in all operations.
    /// </summary>
    public interface IStatistics
    {
        List<string> GetIPList();
        Dictionary<string, string> GetPerfmonCategoryNames(string ipAddress);
        List<string> GetPerfmonInstanceNames(string ipAddress, string categoryName);
        /// <summary>
        /// Each query in the chain takes the keys chosen by the one before it, so a caller needs
        /// the address, category and instance before it can list counters.
        /// </summary>
        List<string> GetPerfmonCounterNames(string ipAddress, string categoryName, string instanceName);
        Dictionary<string, List<PerfmonCounterDetails>> GetAllPerfmonValues(List<PerfmonCounterDetails> counters);
        JArray GetDefaultCounters();
    }
}
