/*
 * Defines the multi-instance "NCache Lucene" performance counter category: the constructor builds
 * its counters, exposes them through CounterData and tries to create the category, ignoring
 * failures.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Alachisoft.NCache.Extensibility.Statistics
{
    public class PerfInstaller :  Alachisoft.NCache.Caching.Statistics.IPerfInstaller
    {
        private System.ComponentModel.Container components;
        public CounterCreationData[] CounterData
        {
            get;
            set;
        }
        public PerfInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            string categoryName = "NCache Lucene";
            CounterCreationDataCollection counterData
              = new CounterCreationDataCollection();

            CounterCreationData?[] counters = new CounterCreationData?[] {

                //Queued Replication Operations
                new CounterCreationData("Replication Queue Count",
                    "Number of replication operations of writer currently in queue.",
                    PerformanceCounterType.NumberOfItems64),

                //Indexes
                new CounterCreationData("Indexes",
                    "Total number of indexes created by user.",
                    PerformanceCounterType.NumberOfItems64),

                //Instances
                new CounterCreationData("Live Instances",
                    "Total number of instances instantiated by client.",
                    PerformanceCounterType.NumberOfItems64),

                 //Documents
                new CounterCreationData("Documents",
                    "Total number of documents inserted.",
                    PerformanceCounterType.NumberOfItems64),

                 //Index Size
                new CounterCreationData("Index Size",
                    "Total size of all indices in bytes.",
                    PerformanceCounterType.NumberOfItems64),

                //Commits
                new CounterCreationData("Commits",
                    "Number of commits in the module.",
                    PerformanceCounterType.NumberOfItems64),

                 //Buckets to be send
                new CounterCreationData("Buckets To Send",
                    "Number of buckets that need to be sent to other nodes.",
                    PerformanceCounterType.NumberOfItems64),

                //Buckets to be received
                new CounterCreationData("Buckets To Receive",
                    "Number of buckets that need to be received from other nodes.",
                    PerformanceCounterType.NumberOfItems64),

                
                //update/sec
                new CounterCreationData("Updates/sec",
                    "Number of Update operations per second.",
                    PerformanceCounterType.RateOfCountsPerSecond64),

               //searches/sec
                new CounterCreationData("Searches/sec",
                    "Number of Search operations per second.",
                    PerformanceCounterType.RateOfCountsPerSecond64),

               //add/sec
                new CounterCreationData("Additions/sec",
                    "Number of Add operations per second.",
                    PerformanceCounterType.RateOfCountsPerSecond64),

               //fetch/sec
                new CounterCreationData("Fetches/sec",
                    "Number of Fetch/Read operations per second.",
                    PerformanceCounterType.RateOfCountsPerSecond64),

               //delete/sec
                new CounterCreationData("Deletes/sec",
                    "Number of Delete operations per second.",
                    PerformanceCounterType.RateOfCountsPerSecond64),

               //State transfer
                new CounterCreationData("State Transfer/sec",
                    "Size of data this node is either reading from other nodes or sending to other nodes during a state transfer operation.",
                    PerformanceCounterType.RateOfCountsPerSecond64),

               //Time taken by last Search operation in Lucene
                new CounterCreationData("Avg ms/search",
                    "Average time in milliseconds, taken to complete one search operation.",
                    PerformanceCounterType.AverageTimer32),
                //Base for Time taken by last Search operation in Lucene
                new CounterCreationData("Avg ms/search Base",
                    "Average number of items searched from index in a millisecond.",
                    PerformanceCounterType.AverageBase),

               //Time taken by last Fetch operation in Lucene
                new CounterCreationData("Avg ms/fetch",
                    "Average time in milliseconds, taken to complete one fetch operation.",
                    PerformanceCounterType.AverageTimer32),
                //Base for Time taken by last Fetch operation in Lucene
                new CounterCreationData("Avg ms/fetch Base",
                    "Average number of items fetched from index in a millisecond.",
                    PerformanceCounterType.AverageBase),

                //Time taken by last Add operation in Lucene
                new CounterCreationData("Avg ms/add",
                    "Average time in milliseconds, taken to complete one add operation.",
                    PerformanceCounterType.AverageTimer32),
                //Base for Time taken by last Add operation in Lucene 
                new CounterCreationData("Avg ms/add Base",
                    "Average number of items written to index in a millisecond.",
                    PerformanceCounterType.AverageBase),

                 //Time taken by last Update operation in Lucene
                new CounterCreationData("Avg ms/update",
                    "Average time in milliseconds, taken to complete one update operation.",
                    PerformanceCounterType.AverageTimer32),
                //Base for Time taken by last Update operation in Lucene
                new CounterCreationData("Avg ms/update Base",
                    "Average number of items updated in index in a millisecond.",
                    PerformanceCounterType.AverageBase),

                //Time taken by last Delete operation in Lucene
                new CounterCreationData("Avg ms/delete",
                    "Average time in milliseconds, taken to complete one delete operation.",
                    PerformanceCounterType.AverageTimer32),
                //Base for Time taken by last Delete operation in Lucene
                new CounterCreationData("Avg ms/delete Base",
                    "Average number of items deleted from index in a millisecond.",
                    PerformanceCounterType.AverageBase),

                //Requests received by the module
                new CounterCreationData("Requests/sec",
                    "Number of requests received by the distributed module.",
                    PerformanceCounterType.RateOfCountsPerSecond64),

            };

            foreach (CounterCreationData counterData1 in counters)
            {
                counterData.Add(counterData1);
            }

            CounterData = counters;

            try
            {
                PerformanceCounterCategory.Create(
                categoryName,
                    "Visit Documentation",
                PerformanceCounterCategoryType.MultiInstance,
                counterData
            );
            }
            catch (System.Exception) { }
        }
    }
}
