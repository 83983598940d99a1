using System;
using System.Diagnostics;

namespace Alachisoft.NCache.Common.Stats
{
    /// <summary>
    /// A moment in ticks read from a high-resolution clock, so that times taken close together
    /// still order correctly.
    /// </summary>
    [Serializable]
    public class HPTime : IComparable
    {
        private static readonly long StartTicks = DateTime.UtcNow.Ticks;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private long _baseTicks;
        private long _baseSetAt;

        /// <summary>The moment, in ticks.</summary>
        public long ServerTicks { get; private set; }

        public static HPTime Now
        {
            get { return new HPTime { ServerTicks = StartTicks + Clock.Elapsed.Ticks }; }
        }

        /// <summary>Ticks of another clock at this moment; <see cref="CurrentTime"/> runs on from it.</summary>
        public long BaseTime
        {
            get { return _baseTicks; }
            set
            {
                _baseTicks = value;
                _baseSetAt = Clock.Elapsed.Ticks;
            }
        }

        /// <summary>The time on the clock set through <see cref="BaseTime"/>.</summary>
        public HPTime CurrentTime
        {
            get
            {
                long ticks = _baseTicks + Clock.Elapsed.Ticks - _baseSetAt;
                return new HPTime { ServerTicks = ticks, BaseTime = ticks };
            }
        }

        public int CompareTo(object obj)
        {
            return ServerTicks.CompareTo(((HPTime)obj).ServerTicks);
        }
    }
}
