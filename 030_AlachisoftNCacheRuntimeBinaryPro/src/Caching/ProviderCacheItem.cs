using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// An item a read-through or write-through provider loads or writes, with its value.
    /// </summary>
    [Serializable]
    public class ProviderCacheItem : ProviderItemBase
    {
        private readonly object _value;

        public ProviderCacheItem(object value)
        {
            _value = value;
        }

        public T GetValue<T>()
        {
            return (T)_value;
        }
    }
}
