using System;
using System.Threading;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Keeps a transfer under a number of bytes per second: each Throttle adds the bytes just moved,
    /// and once the second's share is used up the caller sleeps out the rest of that second.
    /// </summary>
    internal class ThrottlingManager
    {
        private readonly long _limit;
        private long _dataTransferred;
        private DateTime _windowStart;

        internal ThrottlingManager(long limit)
        {
            _limit = limit;
        }

        internal void Start()
        {
            _windowStart = DateTime.Now;
            _dataTransferred = 0;
        }

        internal void Throttle(long size)
        {
            _dataTransferred += size;
            TimeSpan elapsed = DateTime.Now - _windowStart;
            if (elapsed.TotalSeconds >= 1)
            {
                Start();
                return;
            }
            if (_dataTransferred >= _limit)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1) - elapsed);
                Start();
            }
        }
    }
}
