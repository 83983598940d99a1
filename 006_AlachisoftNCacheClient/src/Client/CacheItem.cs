using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Client
{
    /// <summary>A value with its expiration, as stored in and read from a cache.</summary>
    public class CacheItem
    {
        public CacheItem()
        {
        }

        public CacheItem(object value)
        {
            Value = value;
        }

        public object Value { get; set; }

        public Expiration Expiration { get; set; }

        public T GetValue<T>()
        {
            return (T)Value;
        }

        public void SetValue(object value)
        {
            Value = value;
        }
    }
}
