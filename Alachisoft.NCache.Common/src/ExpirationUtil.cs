using System;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Common
{
    /// <summary>Expirations between their absolute/sliding form and the <see cref="Expiration"/> of the API.</summary>
    public static class ExpirationUtil
    {
        /// <summary>The expiration of an absolute time (<see cref="DateTime.MaxValue"/>: none) or a sliding span (zero: none); null when it has neither.</summary>
        public static Expiration GetExpiration(DateTime absoluteExpiration, TimeSpan slidingExpiration)
        {
            if (absoluteExpiration != DateTime.MaxValue)
                return new Expiration(ExpirationType.Absolute, absoluteExpiration - DateTime.Now);
            if (slidingExpiration != TimeSpan.Zero)
                return new Expiration(ExpirationType.Sliding, slidingExpiration);
            return null;
        }
    }
}
