/*
 * Compares the current UTC time with a stored UTC deadline. The deadline is serialized after the
 * base expired flag and read back in the same order.
 */
using System;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Expires an item at a fixed moment (absolute expiration).
    /// </summary>
    [Serializable]
    public class FixedExpiration : ExpirationHint
    {
        private DateTime _absoluteTime;

        public FixedExpiration(DateTime absoluteTime)
        {
            // Converting once here lets CheckExpired compare against DateTime.UtcNow; a value of
            // unspecified kind is treated as local time.
            _absoluteTime = absoluteTime.ToUniversalTime();
        }

        public static FixedExpiration Create(PoolManager poolManager, DateTime absoluteTime)
        {
            return new FixedExpiration(absoluteTime);
        }

        /// <summary>The moment of expiry, in UTC.</summary>
        public DateTime AbsoluteTime
        {
            get { return _absoluteTime; }
        }

        protected override bool CheckExpired(CacheRuntimeContext context)
        {
            // The deadline itself counts as expired: at exactly the stored moment, >= is already
            // true.
            return DateTime.UtcNow >= _absoluteTime;
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_absoluteTime);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _absoluteTime = reader.ReadDateTime();
        }
    }
}
