/*
 * Holds a single HPTime clock that Initialize creates, SetServerTime rebases on another time's
 * server ticks, and GetTime reads.
 */
using Alachisoft.NCache.Common.Stats;

namespace Alachisoft.NCache.Bridging
{
    internal class TimeServer
    {
        /// <summary>
        /// Null until Initialize runs, so call Initialize before the other two methods.
        /// </summary>
        HPTime _time;

        public void Initialize()
        {
            this._time = new HPTime();
        }

        public void SetServerTime(HPTime timeToSet)
        {
            this._time.BaseTime = timeToSet.ServerTicks;
        }

        public HPTime GetTime()
        {
            return this._time.CurrentTime;
        }
    }
}
