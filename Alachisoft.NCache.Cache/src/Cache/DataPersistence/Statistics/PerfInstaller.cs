/*
 * Defines ten persistence performance counters, keeps them in CounterData, and on construction
 * tries to register them as a multi-instance Windows category named NCache Persistence, swallowing
 * any creation failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

using Alachisoft.NCache.Caching.Statistics;

namespace Alachisoft.NCache.Cache.DataPersistence.Statistics
{
    public class PerfInstaller:IPerfInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private Container components = null;

        /// <summary>
        /// Gets or sets counter data
        /// </summary>
        public CounterCreationData[] CounterData { get; set; }

        /// <summary>
        /// Creates an instance of the installer class
        /// </summary>
        public PerfInstaller()
        {
            // Each AverageTimer32 entry sits directly before its AverageBase entry, the order
            // Windows requires.
            InitializeComponent();
        }

        /// <summary>
        /// Initialize all the counters with their properties.
        /// </summary>
        private void InitializeComponent()
        {
            string categoryName = "NCache Persistence";

            CounterCreationDataCollection coll = new CounterCreationDataCollection();

            // Add the counters
            // save them in an array for using them at runtime
            CounterCreationData[] counters = new CounterCreationData[]{
                new CounterCreationData("PersistQ Count",
                                        "Number of operations in persistence queue.",
                                        PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("PersistQ Size",
                                        "Size of persistence queue specified in bytes.",
                                        PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Db Reads/sec",
                                        "Number of persistence read operations per second.",
                                        PerformanceCounterType.SampleCounter),
                new CounterCreationData("Db Writes/sec",
                                        "Number of persistence write operations per second.",
                                        PerformanceCounterType.SampleCounter),  
                new CounterCreationData("Average ms/Db read",
                                        "Average time in milliseconds, taken to complete persistence read operations.",
                                        PerformanceCounterType.AverageTimer32),
                new CounterCreationData("Average ms/Db read Base",
                                        "Average number of items readed from persistence store in a millisecond (ms).",
                                        PerformanceCounterType.AverageBase),
                new CounterCreationData("Average ms/Db write",
                                        "Average time in milliseconds, taken to complete persistence write operations.",
                                        PerformanceCounterType.AverageTimer32),
                new CounterCreationData("Average ms/Db write Base",
                                        "Average number of items written at persistence store in a millisecond (ms).",
                                        PerformanceCounterType.AverageBase),  
                new CounterCreationData("Last Db Read Time",
                                        "The timestamp telling the last time data was read/loaded from persistence store.",
                                        PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Last Db Write Time",
                                        "The timestamp telling the last time data was flushed to persistence store.",
                                        PerformanceCounterType.NumberOfItems64),
            };

            foreach (CounterCreationData counter in counters)
            {
                coll.Add(counter);
            }

            CounterData = counters;
            try
            {
                //Creates the configured performance monitoring category.
                PerformanceCounterCategory.Create(
                                  categoryName,
                                  "Visit Documentation", //Category help
                                  PerformanceCounterCategoryType.MultiInstance,
                                  coll
                              );
            }
            catch (Exception)
            {
                //We were not able to create the category.
            }
        }
    }
}
