using System.Diagnostics;

namespace Alachisoft.NCache.Common.Stats
{
    /// <summary>
    /// Times one operation at a time: BeginSample marks the start, EndSample the end, and Current
    /// is the last sample's length in <see cref="Stopwatch"/> ticks.
    /// </summary>
    public class UsageStats
    {
        private long _start;
        private long _current;

        public long Current => _current;

        public void BeginSample()
        {
            _start = Stopwatch.GetTimestamp();
        }

        public void EndSample()
        {
            _current = Stopwatch.GetTimestamp() - _start;
        }

        public void Reset()
        {
            _start = 0;
            _current = 0;
        }
    }
}
