/*
 * Defines the fixed set of custom performance counters for a caching module, built once on
 * construction and handed out through CounterData for an installer to register.
 */
namespace Alachisoft.NCache.Extensibility.Statistics
{
    using Alachisoft.NCache.Caching.Statistics;
    using Alachisoft.NCache.Common.Monitoring;
    using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;

    class CachingModuleCustomCountersInstaller : ICustomCountersInstaller
    {
        /// <summary>
        /// Filled only by the constructor.
        /// </summary>
        public CounterCreationData[] CounterData { get; set; }

        public CachingModuleCustomCountersInstaller()
        {
            // The table is built here, so CounterData is non-null as soon as an instance exists.
            InitializeComponent();
        }

        #region Installation Code

        /// <summary>
        /// Each "Base" entry (last flag true) directly follows the average counter it divides; keep
        /// each pair adjacent and in this order.
        /// </summary>
        private void InitializeComponent()
        {
            this.CounterData = new Common.Caching.Statistics.CustomCounters.CounterCreationData[]
                    {
                    new CounterCreationData("Replication Queue Count",
                                            "Number of replication operations of writer currently in queue.",
                                            CounterType.Number,
                                            false),

                    new CounterCreationData("Indexes",
                                            "Total number of indexes created by user.",
                                            CounterType.Number,
                                            false),

                    new CounterCreationData("Live Instances", 
                                            "Total number of instances instantiated by client.", 
                                             CounterType.Number,
                                             false),

                    new CounterCreationData("Documents", 
                                            "Total number of documents inserted.", 
                                             CounterType.Number, 
                                             false),

                    new CounterCreationData("Index Size", 
                                            "Total size of all indices in bytes.", 
                                             CounterType.Number, 
                                             false),

                    new CounterCreationData("Buckets To Send", 
                                            "Number of buckets that need to be sent to other nodes." , 
                                             CounterType.Number, 
                                             false),

                    new CounterCreationData("Buckets To Receive",
                                            "Number of buckets that need to be received from other nodes.", 
                                             CounterType.Number,
                                             false),

                    new CounterCreationData("Commits",
                                            "Number of commits in the module.", 
                                             CounterType.Number,
                                             false),

                    new CounterCreationData("Updates/sec",
                                            "Number of Update operations per second.", 
                                             CounterType.RateOfCountsPerSecond64, 
                                             false),

                    new CounterCreationData("Searches/sec", 
                                            "Number of Search operations per second.", 
                                             CounterType.RateOfCountsPerSecond64,
                                             false),

                    new CounterCreationData("Additions/sec", 
                                            "Number of Add operations per second.", 
                                             CounterType.RateOfCountsPerSecond64,
                                             false),

                    new CounterCreationData("Fetches/sec",
                                            "Number of Fetch/Read operations per second.", 
                                             CounterType.RateOfCountsPerSecond64,
                                             false),

                    new CounterCreationData("Deletes/sec", 
                                            "Number of Delete operations per second.",
                                             CounterType.RateOfCountsPerSecond64,
                                             false),

                    new CounterCreationData("State Transfer/sec",
                                            "Size of data this node is either reading from other nodes or sending to other nodes during a state transfer operation.", 
                                             CounterType.RateOfCountsPerSecond64,
                                             false),

                    new CounterCreationData("Avg ms/search",
                                            "Average time in milliseconds, taken to complete one search operation.", 
                                             CounterType.AverageCount64,
                                             false),

                    new CounterCreationData("Avg ms/search Base",
                                            "Average number of items searched from index in a millisecond.", 
                                             CounterType.AverageCount64,
                                             true),

                    new CounterCreationData("Avg ms/fetch", 
                                            "Average time in milliseconds, taken to complete one fetch operation.", 
                                             CounterType.AverageCount64,
                                             false),

                    new CounterCreationData("Avg ms/fetch Base",
                                            "Average number of items fetched from index in a millisecond.", 
                                             CounterType.AverageCount64,
                                             true),

                    new CounterCreationData("Avg ms/add",
                                            "Average time in milliseconds, taken to complete one add operation.", 
                                            CounterType.AverageCount64,
                                            false),

                    new CounterCreationData("Avg ms/add Base", 
                                            "Average number of items written to index in a millisecond.", 
                                             CounterType.AverageCount64,
                                             true),

                    new CounterCreationData("Avg ms/update",
                                            "Average time in milliseconds, taken to complete one update operation.", 
                                            CounterType.AverageCount64,
                                            false),

                    new CounterCreationData("Avg ms/update Base", 
                                            "Average number of items updated in index in a millisecond.", 
                                             CounterType.AverageCount64,
                                             true),

                    new CounterCreationData("Avg ms/delete", 
                                            "Average time in milliseconds, taken to complete one delete operation.", 
                                             CounterType.AverageCount64,
                                             false),

                    new CounterCreationData("Avg ms/delete Base",
                                            "Average number of items deleted from index in a millisecond.", 
                                             CounterType.AverageCount64,
                                             true),

                    new CounterCreationData("Requests/sec", 
                                            "Number of requests received by the distributed module.", 
                                             CounterType.RateOfCountsPerSecond32,
                                             false)


            };
        }

        #endregion
    }
}
