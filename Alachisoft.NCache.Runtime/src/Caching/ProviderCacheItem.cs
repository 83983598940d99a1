using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// An item a read-through or write-through provider loads or writes, with its value.
    /// </summary>
    [Serializable]
    public class ProviderCacheItem : ProviderItemBase
    {
        private object _value;

        public ProviderCacheItem(object value)
        {
            _value = value;
        }

        public T GetValue<T>()
        {
            return (T)_value;
        }

        public string SubGroup { get; set; }

        public void SetValue(object value)
        {
            _value = value;
        }

        /// <summary>When an absolute expiration expires, from now; <see cref="DateTime.MaxValue"/> when it has none.</summary>
        public DateTime AbsoluteExpiration
        {
            get { return Expiration != null && Expiration.Type == ExpirationType.Absolute ? DateTime.Now.Add(Expiration.ExpireAfter) : DateTime.MaxValue; }
        }

        /// <summary>The sliding expiration's span; zero when it has none.</summary>
        public TimeSpan SlidingExpiration
        {
            get { return Expiration != null && Expiration.Type == ExpirationType.Sliding ? Expiration.ExpireAfter : TimeSpan.Zero; }
        }
    }
}
