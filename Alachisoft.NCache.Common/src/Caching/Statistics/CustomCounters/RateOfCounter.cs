using System.Diagnostics;

namespace Alachisoft.NCache.Common.Caching.Statistics.CustomCounters
{
    /// <summary>
    /// Value is a rate per second: the increments of the last full second, or, within the first
    /// second after a reset, of the time so far.
    /// </summary>
    public class RateOfCounter : PerformanceCounterBase
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _current;
        private double _lastRate;
        private long _windowStart;

        public RateOfCounter(string name, string instanceName) : base(name, instanceName)
        {
        }

        public override double Value
        {
            get
            {
                lock (_lock)
                {
                    Roll();
                    if (_windowStart == 0 && _lastRate == 0)
                    {
                        double seconds = _clock.Elapsed.TotalSeconds;
                        return seconds > 0 ? _current / seconds : 0;
                    }
                    return _lastRate;
                }
            }
            set
            {
                lock (_lock)
                {
                    Roll();
                    _lastRate = value;
                    _current = 0;
                }
            }
        }

        public override void IncrementBy(double value)
        {
            lock (_lock)
            {
                Roll();
                _current += value;
            }
        }

        public override void Reset()
        {
            lock (_lock)
            {
                _current = 0;
                _lastRate = 0;
                _windowStart = 0;
                _clock.Restart();
            }
        }

        /// <summary>
        /// Closes the running second once it has passed; a gap of more than a second reads as 0.
        /// </summary>
        private void Roll()
        {
            long now = _clock.ElapsedMilliseconds;
            long elapsed = now - _windowStart;
            if (elapsed < 1000)
                return;
            _lastRate = elapsed < 2000 ? _current * 1000.0 / elapsed : 0;
            _current = 0;
            _windowStart = now;
        }
    }
}
