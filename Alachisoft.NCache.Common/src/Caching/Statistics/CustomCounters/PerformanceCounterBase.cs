namespace Alachisoft.NCache.Common.Caching.Statistics.CustomCounters
{
    /// <summary>
    /// A counter kept in process, without the operating system's performance counters. Each kind
    /// decides what its Value reads as. Calls are thread safe.
    /// </summary>
    public abstract class PerformanceCounterBase
    {
        protected readonly object _lock = new object();

        protected PerformanceCounterBase(string name, string instanceName)
        {
            Name = name;
            InstanceName = instanceName;
        }

        public string Name { get; private set; }

        public string InstanceName { get; private set; }

        public abstract double Value { get; set; }

        public abstract void IncrementBy(double value);

        public void Increment()
        {
            IncrementBy(1);
        }

        public void Decrement()
        {
            IncrementBy(-1);
        }

        public abstract void Reset();
    }
}
