using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Decides when an item expires. A hint is checked against the clock by the cache and by its
    /// expiration manager; once expired it stays expired.
    /// </summary>
    [Serializable]
    public abstract class ExpirationHint : ICompactSerializable
    {
        private bool _hasExpired;
        private int _bits;

        /// <summary>Marks the hint with a flag bit (2: the item is loaded again from its provider when it expires).</summary>
        public void SetBit(int bit)
        {
            _bits |= bit;
        }

        public bool HasExpired
        {
            get { return _hasExpired; }
        }

        /// <summary>True for a hint whose deadline moves when the item is used (sliding).</summary>
        public virtual bool IsVariant
        {
            get { return false; }
        }

        /// <summary>
        /// Checks the hint against the clock and remembers when it has expired.
        /// </summary>
        public bool DetermineExpiration(CacheRuntimeContext context)
        {
            if (!_hasExpired && CheckExpired(context))
                _hasExpired = true;
            return _hasExpired;
        }

        /// <summary>Marks the item as used; a sliding hint starts its time again.</summary>
        public virtual bool Reset(CacheRuntimeContext context)
        {
            return !_hasExpired;
        }

        protected abstract bool CheckExpired(CacheRuntimeContext context);

        /// <summary>Hints travel with their items to other members.</summary>
        public virtual void Serialize(CompactWriter writer)
        {
            writer.Write(_hasExpired);
        }

        public virtual void Deserialize(CompactReader reader)
        {
            _hasExpired = reader.ReadBoolean();
        }
    }
}
