/*
 * Builds the counter metadata sent to the metric server from one of two kinds of counter
 * definitions: the cache's own custom counter data, or System.Diagnostics counter data. Both
 * overloads tag the collection and each entry with the publisher, skip base counters, and let
 * Publishes decide each remaining counter. Only the System.Diagnostics overload maps the counter
 * type through TypeOf. The custom overload copies the type as it is.
 */
using Alachisoft.NCache.Common.Monitoring;
using CustomCounterData = Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>
    /// Turns counter definitions into the metadata published to the metric server: the counters
    /// the category publishes, base counters left out.
    /// </summary>
    public static class StatsMetricsUtil
    {
        /// <summary>
        /// Custom counter data says for itself whether it is a base counter, and its type is
        /// already the metric server's own, so no mapping is done.
        /// </summary>
        public static CounterMetadataCollection Metadata(CustomCounterData[] counters, Publisher publisher, Category category)
        {
            CounterMetadataCollection collection = new CounterMetadataCollection { Category = publisher };
            foreach (CustomCounterData counter in counters)
            {
                if (!counter.IsBaseCounter && Publishes(category, counter.CounterName))
                    collection.Counters.Add(new CounterMetadata { Name = counter.CounterName, Description = counter.CounterHelp, Type = counter.CounterType, Category = publisher });
            }
            return collection;
        }

        /// <summary>
        /// Base counters are found by their type through IsBase, and every other type is narrowed
        /// to one of three metric types by TypeOf.
        /// </summary>
        public static CounterMetadataCollection Metadata(System.Diagnostics.CounterCreationData[] counters, Publisher publisher, Category category)
        {
            CounterMetadataCollection collection = new CounterMetadataCollection { Category = publisher };
            foreach (System.Diagnostics.CounterCreationData counter in counters)
            {
                if (IsBase(counter.CounterType) || !Publishes(category, counter.CounterName)) continue;
                collection.Counters.Add(new CounterMetadata { Name = counter.CounterName, Description = counter.CounterHelp, Type = TypeOf(counter.CounterType), Category = publisher });
            }
            return collection;
        }

        /// <summary>
        /// A null category publishes every counter, and a category whose Publish is false publishes
        /// none. Otherwise the first listed counter with the same name decides, and a name the
        /// category does not list is left out.
        /// </summary>
        private static bool Publishes(Category category, string counterName)
        {
            if (category == null) return true;
            if (!category.Publish) return false;
            foreach (Counter counter in category.Counters)
                if (counter.Name == counterName) return counter.Publish;
            return false;
        }

        /// <summary>
        /// These four PerformanceCounterType values are the base types of System.Diagnostics, so a
        /// counter of any of them is never published.
        /// </summary>
        private static bool IsBase(System.Diagnostics.PerformanceCounterType type)
        {
            return type == System.Diagnostics.PerformanceCounterType.AverageBase || type == System.Diagnostics.PerformanceCounterType.RawBase
                || type == System.Diagnostics.PerformanceCounterType.SampleBase || type == System.Diagnostics.PerformanceCounterType.CounterMultiBase;
        }

        /// <summary>
        /// For example, AverageTimer32 becomes Average and RateOfCountsPerSecond64 becomes
        /// RateOfCounter. NumberOfItems64, or any type not listed, becomes Number.
        /// </summary>
        private static CounterType TypeOf(System.Diagnostics.PerformanceCounterType type)
        {
            switch (type)
            {
                case System.Diagnostics.PerformanceCounterType.AverageTimer32:
                case System.Diagnostics.PerformanceCounterType.AverageCount64:
                    return CounterType.Average;
                case System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32:
                case System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond64:
                    return CounterType.RateOfCounter;
                default:
                    return CounterType.Number;
            }
        }
    }
}
