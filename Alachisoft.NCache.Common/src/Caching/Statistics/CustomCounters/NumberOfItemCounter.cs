namespace Alachisoft.NCache.Common.Caching.Statistics.CustomCounters
{
    /// <summary>
    /// A running total: Value is the sum of all increments since the last reset.
    /// </summary>
    public class NumberOfItemCounter : PerformanceCounterBase
    {
        private double _value;

        public NumberOfItemCounter(string name, string instanceName) : base(name, instanceName)
        {
        }

        public override double Value
        {
            get { lock (_lock) return _value; }
            set { lock (_lock) _value = value; }
        }

        public override void IncrementBy(double value)
        {
            lock (_lock) _value += value;
        }

        public override void Reset()
        {
            Value = 0;
        }
    }
}
