/*
 * On construction, builds the performance counter definitions for queue, operation, replicator,
 * state-transfer and bridge-cache figures, ending with an average timer and its base.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;

namespace Alachisoft.NCache.Bridging.Statistics
{
    internal class CustomCountersInstaller
    {
        public CounterCreationData[] CounterData { get; set; }

        public CustomCountersInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set custom counters attributes.
        /// </summary>
        private void InitializeComponent()
        {
            CounterData = new CounterCreationData[]
		    {
			    new CounterCreationData("Queue Count", "Number of items in the queue.", CounterType.NumberOfItems64, false),
			    new CounterCreationData("Operations Received", "Total number of operations received by bridge from source cache.", CounterType.NumberOfItems64, false),
                new CounterCreationData("Operations Received/sec", "Number of operations received by bridge from source cache per second.", CounterType.RateOfCountsPerSecond64, false),
			    new CounterCreationData("Operations Sent", "Number of operations sent by bridge to target cache.", CounterType.NumberOfItems64, false),
                new CounterCreationData("Operations Sent/sec", "Number of operations sent by bridge to target cache per second.", CounterType.RateOfCountsPerSecond64, false),
                new CounterCreationData("Replicator Queue Count", "Bridge to target cache replicator's virtual queue count", CounterType.NumberOfItems64, false),
                new CounterCreationData("Replicator Queue Size", "Bridge to target cache replicator's virtual queue size in bytes.", CounterType.NumberOfItems64, false),
                new CounterCreationData("State Transfer/sec", "Total Number of operations during state transfer per second.", CounterType.RateOfCountsPerSecond64, false),
				new CounterCreationData("Bridge Cache Size", "Size of bridge cache in bytes.", CounterType.NumberOfItems64, false),
				new CounterCreationData("Bridge Cache Count", "Count of bridge cache.", CounterType.NumberOfItems64, false),
				new CounterCreationData("Average us/Bridge Operation", "Average time in microseconds, taken to complete bridge operation.", CounterType.AverageTimer32, false),
				new CounterCreationData("Average us/Bridge Operation Base","Base counter for Average us/bridge operation.", CounterType.AverageTimer32, true)          
            };
        }     
    }
}
