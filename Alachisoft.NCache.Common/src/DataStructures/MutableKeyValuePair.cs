namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>
    /// A key and value pair whose parts can be changed after it is stored.
    /// </summary>
    public class MutableKeyValuePair<TKey, TValue>
    {
        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }
}
