using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// How long a lock on an item lasts: it runs from the moment it is set.
    /// A zero span means the lock lasts until it is released.
    /// </summary>
    [Serializable]
    public class LockExpiration : ICompactSerializable
    {
        private TimeSpan _lockTTL;
        private DateTime _startTime;

        public LockExpiration()
        {
        }

        public LockExpiration(TimeSpan lockTimeout)
        {
            _lockTTL = lockTimeout;
        }

        public TimeSpan TTL
        {
            get { return _lockTTL; }
        }

        /// <summary>Starts the lock's time.</summary>
        public void Set()
        {
            _startTime = DateTime.UtcNow;
        }

        public bool HasExpired()
        {
            if (_lockTTL <= TimeSpan.Zero)
                return false;
            return DateTime.UtcNow >= _startTime + _lockTTL;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_lockTTL);
            writer.Write(_startTime);
        }

        public void Deserialize(CompactReader reader)
        {
            _lockTTL = reader.ReadTimeSpan();
            _startTime = reader.ReadDateTime();
        }
    }
}
