/*
 * Keeps a running sum and a sample count under the base class lock, and computes the mean on each
 * read.
 */
namespace Alachisoft.NCache.Common.Caching.Statistics.CustomCounters
{
    /// <summary>
    /// Value is the mean of the samples added since the last reset, 0 before the first.
    /// </summary>
    public class AverageCounter : PerformanceCounterBase
    {
        private double _sum;
        private long _samples;

        public AverageCounter(string name, string instanceName) : base(name, instanceName)
        {
        }

        public override double Value
        {
            get { lock (_lock) return _samples == 0 ? 0 : _sum / _samples; }
            // Setting the value counts as one sample. After Value = 10 and then IncrementBy(20),
            // the sum is 30 over 2 samples, so Value reads 15.
            set { lock (_lock) { _sum = value; _samples = 1; } }
        }

        public override void IncrementBy(double value)
        {
            lock (_lock)
            {
                _sum += value;
                _samples++;
            }
        }

        public override void Reset()
        {
            lock (_lock)
            {
                _sum = 0;
                _samples = 0;
            }
        }
    }
}
