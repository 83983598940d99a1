/*
 * Combines several expiration hints on one item, and the item expires as soon as any one of them
 * does. Create and Add flatten nested aggregates, so Hints holds only plain hints. Reset,
 * IsVariant and the expiry check each walk that list. Serialization writes the list after the base
 * fields and reads it back in the same order.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Several hints on one item: the item expires when any of them does.
    /// </summary>
    [Serializable]
    public class AggregateExpirationHint : ExpirationHint
    {
        private readonly List<ExpirationHint> _hints = new List<ExpirationHint>();

        /// <summary>
        /// Null hints are skipped, so Create(null, a) yields an aggregate holding only a.
        /// </summary>
        public static AggregateExpirationHint Create(PoolManager poolManager, params ExpirationHint[] hints)
        {
            AggregateExpirationHint aggregate = new AggregateExpirationHint();
            foreach (ExpirationHint hint in hints)
            {
                if (hint != null)
                    aggregate.Add(hint);
            }
            return aggregate;
        }

        public IList<ExpirationHint> Hints
        {
            get { return _hints; }
        }

        public void Add(ExpirationHint hint)
        {
            lock (this)
            {
                // A nested aggregate's hints are added in its place. For example, adding a and
                // then Aggregate(b, c) gives Hints [a, b, c].
                AggregateExpirationHint inner = hint as AggregateExpirationHint;
                if (inner != null)
                    _hints.AddRange(inner.Hints);
                else
                    _hints.Add(hint);
            }
        }

        public override bool IsVariant
        {
            get
            {
                // The aggregate is variant if any of its hints is variant.
                foreach (ExpirationHint hint in _hints)
                    if (hint.IsVariant) return true;
                return false;
            }
        }

        public override bool Reset(CacheRuntimeContext context)
        {
            // The aggregate starts live only if it has not already expired.
            bool live = !HasExpired;
            foreach (ExpirationHint hint in _hints)
                live = hint.Reset(context) && live;
            return live;
        }

        protected override bool CheckExpired(CacheRuntimeContext context)
        {
            // The first hint that reports expiry ends the loop, so the hints after it are not
            // checked.
            foreach (ExpirationHint hint in _hints)
            {
                if (hint.DetermineExpiration(context))
                    return true;
            }
            return false;
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(_hints.ToArray());
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The deserialized hints are appended to the list, so a fresh instance ends up with
            // exactly the serialized hints.
            _hints.AddRange((ExpirationHint[])reader.ReadObject());
        }
    }
}
