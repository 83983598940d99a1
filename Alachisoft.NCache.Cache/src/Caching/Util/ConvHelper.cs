using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Config.Dom;

// In the namespace its callers name (the client cache's dataset sync calls Common.ConvHelper).
namespace Alachisoft.NCache.Common
{
    public static class ConvHelper
    {
        /// <summary>The absolute expiration of an item that has none.</summary>
        public static readonly System.DateTime NoAbsoluteExpiration = System.DateTime.MaxValue;

        /// <summary>
        /// The hint of an expiration given in ticks: UTC ticks of the moment for an absolute one,
        /// the idle span for a sliding one.
        /// </summary>
        public static ExpirationHint MakeExpirationHint(PoolManager poolManager, ExpirationPolicy policy, long ticks, bool isAbsolute)
        {
            if (isAbsolute)
                return FixedExpiration.Create(poolManager, new System.DateTime(ticks, System.DateTimeKind.Utc));
            return IdleExpiration.Create(poolManager, new System.TimeSpan(ticks));
        }

        /// <summary>
        /// The hint a client cache keeps its copy of an item under: the item's time expirations
        /// (fixed, idle), without the dependencies on things outside, which the cache behind it
        /// watches (a change there removes the copy). Null when only dependencies were given.
        /// </summary>
        public static ExpirationHint ConvertExpirationHint(ExpirationHint hint, PoolManager poolManager)
        {
            if (hint is FixedExpiration || hint is IdleExpiration)
                return hint;

            AggregateExpirationHint aggregate = hint as AggregateExpirationHint;
            if (aggregate == null)
                return null;

            List<ExpirationHint> kept = new List<ExpirationHint>();
            foreach (ExpirationHint inner in aggregate.Hints)
            {
                ExpirationHint converted = ConvertExpirationHint(inner, poolManager);
                if (converted != null)
                    kept.Add(converted);
            }
            if (kept.Count == 0)
                return null;
            return kept.Count == 1 ? kept[0] : AggregateExpirationHint.Create(poolManager, kept.ToArray());
        }
    }
}
