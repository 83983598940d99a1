/*
 * Builds the same ten persistence counter names and descriptions in NCache's own counter types,
 * exposed through CounterData; nothing is registered with the system.
 */
using System.Diagnostics;

using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;

namespace Alachisoft.NCache.Cache.DataPersistence.Statistics
{
    class PersistenceCustomCounterInstaller : ICustomCountersInstaller
    {
        public Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData[] CounterData { get; set; }

        public PersistenceCustomCounterInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Base entries use CounterType.Average here.
        /// </summary>
        private void InitializeComponent()
        {
            // Add the counters
            // save them in an array for using them at runtime
            Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData[] counters = new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData[]
            {

                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("PersistQ Count",
                                        "Number of operations in persistence queue.",
                                        CounterType.Number, false),
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("PersistQ Size",
                                        "Size of persistence queue specified in bytes.",
                                        CounterType.Number, false),
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Db Reads/sec",
                                        "Number of persistence read operations per second.",
                                        CounterType.RateOfCountsPerSecond, false),
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Db Writes/sec",
                                        "Number of persistence write operations per second.",
                                        CounterType.RateOfCountsPerSecond, false),  
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Average ms/Db read",
                                        "Average time in milliseconds, taken to complete persistence read operations.",
                                        CounterType.Average, false),
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Average ms/Db read Base",
                                        "Average number of items readed from persistence store in a millisecond (ms).",
                                        CounterType.Average, false),
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Average ms/Db write",
                                        "Average time in milliseconds, taken to complete persistence write operations.",
                                        CounterType.Average, false),
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Average ms/Db write Base",
                                        "Average number of items written at persistence store in a millisecond (ms).",
                                        CounterType.Average, false),  
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Last Db Read Time",
                                        "The timestamp telling the last time data was read/loaded from persistence store.",
                                        CounterType.Number, false),
                new Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData("Last Db Write Time",
                                        "The timestamp telling the last time data was flushed to persistence store.",
                                        CounterType.Number, false),
            };

            CounterData = counters;

        }
    }
}
