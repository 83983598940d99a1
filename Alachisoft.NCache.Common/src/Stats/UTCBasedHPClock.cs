using System;
using System.Diagnostics;

namespace Alachisoft.NCache.Common.Stats
{
    /// <summary>
    /// A UTC clock read from a high-resolution timer, so that times taken close together still
    /// order correctly.
    /// </summary>
    public class UTCBasedHPClock : IDisposable
    {
        private readonly DateTime _start = DateTime.UtcNow;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public DateTime GetCurrentTime()
        {
            return _start.Add(_clock.Elapsed);
        }

        public void Dispose()
        {
            _clock.Stop();
        }
    }
}
