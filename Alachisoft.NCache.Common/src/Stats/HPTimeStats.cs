using System;
using System.Diagnostics;

namespace Alachisoft.NCache.Common.Stats
{
    /// <summary>Times one piece of work at a time: the last sample, in milliseconds.</summary>
    public class HPTimeStats
    {
        private long _begin;
        private double _current;

        /// <summary>The last finished sample, or the time the running one has taken so far.</summary>
        public double Current
        {
            get
            {
                long begin = _begin;
                return begin != 0 ? (Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency : _current;
            }
        }

        public void BeginSample()
        {
            _begin = Stopwatch.GetTimestamp();
        }

        public void EndSample()
        {
            _current = (Stopwatch.GetTimestamp() - _begin) * 1000.0 / Stopwatch.Frequency;
            _begin = 0;
        }
    }
}
