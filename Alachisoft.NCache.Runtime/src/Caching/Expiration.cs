using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// The expiration of an item: its type and the time span after which it expires.
    /// </summary>
    [Serializable]
    public class Expiration
    {
        public Expiration(ExpirationType type) : this(type, TimeSpan.Zero)
        {
        }

        public Expiration(ExpirationType type, TimeSpan expireAfter)
        {
            Type = type;
            ExpireAfter = expireAfter;
        }

        public ExpirationType Type { get; set; }

        public TimeSpan ExpireAfter { get; set; }
    }
}
