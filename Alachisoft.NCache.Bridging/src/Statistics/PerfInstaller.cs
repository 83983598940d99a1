/*
 * Defines the "NCache Bridge" performance counters, exposes them through CounterData, and tries to
 * register the multi-instance category, ignoring any failure such as an existing category.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using System.Diagnostics;
using System.ComponentModel;
using Alachisoft.NCache.Common.Util;
using System.Security.Principal;

namespace Alachisoft.NCache.Bridging.Statistics
{
    /// <summary>
    /// Creates the performance counter category and its counters
    /// </summary>
    public class PerfInstaller
    {
        private System.ComponentModel.Container components = null;

        public CounterCreationData[] CounterData { get; set; }

        public PerfInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            const string CATEGORY = "NCache Bridge";

            CounterCreationDataCollection collection = new CounterCreationDataCollection();

            CounterCreationData[] data = new CounterCreationData[] {
                new CounterCreationData("Queue Count", "Number of items in the queue.", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Operations Received", "Total number of operations received by bridge from source cache.", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Operations Received/sec", "Number of operations received by bridge from source cache per second.", PerformanceCounterType.SampleCounter),
                new CounterCreationData("Operations Sent", "Number of operations sent by bridge to target cache.", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Operations Sent/sec", "Number of operations sent by bridge to target cache per second.", PerformanceCounterType.SampleCounter),
                new CounterCreationData("Replicator Queue Count", "Bridge to target cache replicator's virtual queue count", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Replicator Queue Size", "Bridge to target cache replicator's virtual queue size in bytes.", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("State Transfer/sec", "Total Number of operations during state transfer per second.", PerformanceCounterType.SampleCounter),
                new CounterCreationData("Bridge Cache Size", "Size of bridge cache in bytes.", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Bridge Cache Count", "Count of bridge cache.", PerformanceCounterType.NumberOfItems64),
                new CounterCreationData("Average us/Bridge Operation", "Average time in microseconds, taken to complete bridge operation.", PerformanceCounterType.AverageTimer32),
                new CounterCreationData("Average us/Bridge Operation Base", "Base counter for Average us/bridge operation.", PerformanceCounterType.AverageBase),
            };

            foreach (CounterCreationData wcounter in data)
            {
                collection.Add(wcounter);
            }

            this.CounterData = data;

            try
            {

                	PerformanceCounterCategory.Create(CATEGORY, "Visit Documentation",
									PerformanceCounterCategoryType.MultiInstance, collection);
            }
            catch (Exception)
            {
                
            }
        }

    }
}
