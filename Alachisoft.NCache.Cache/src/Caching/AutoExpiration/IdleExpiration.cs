/*
 * Keeps the time of last use and the idle span. Reset moves the time of last use to now until the
 * hint is found expired, and CheckExpired compares now with the sum of the two.
 */
using System;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Expires an item once it has not been used for a given span (sliding expiration).
    /// </summary>
    [Serializable]
    public class IdleExpiration : ExpirationHint
    {
        private TimeSpan _idleTimeToLive;
        private DateTime _lastTimeStamp;

        public IdleExpiration(TimeSpan idleTimeToLive)
        {
            _idleTimeToLive = idleTimeToLive;
            // A new hint counts its idle span from its creation.
            _lastTimeStamp = DateTime.UtcNow;
        }

        public static IdleExpiration Create(PoolManager poolManager, TimeSpan idleTimeToLive)
        {
            return new IdleExpiration(idleTimeToLive);
        }

        public TimeSpan SlidingTime
        {
            get { return _idleTimeToLive; }
        }

        public override bool IsVariant
        {
            get { return true; }
        }

        public override bool Reset(CacheRuntimeContext context)
        {
            // Once DetermineExpiration has marked the hint expired, using the item no longer
            // revives it.
            if (HasExpired)
                return false;
            _lastTimeStamp = DateTime.UtcNow;
            return true;
        }

        protected override bool CheckExpired(CacheRuntimeContext context)
        {
            // Example: a 10-minute span last reset at 12:00 expires from 12:10 on.
            return DateTime.UtcNow >= _lastTimeStamp + _idleTimeToLive;
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_idleTimeToLive);
            // The time of last use travels too, so the receiving member continues the same
            // countdown rather than starting anew.
            writer.Write(_lastTimeStamp);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _idleTimeToLive = reader.ReadTimeSpan();
            _lastTimeStamp = reader.ReadDateTime();
        }
    }
}
