using System;
using System.Collections;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Named tags of an item: each name holds an int, long, float, double, decimal, string, char,
    /// bool or DateTime value. Enumerates its entries as DictionaryEntry.
    /// </summary>
    [Serializable]
    public class NamedTagsDictionary : IEnumerable, INamedTagTypeRetrieval
    {
        private readonly Hashtable _tags = new Hashtable(StringComparer.Ordinal);

        public int Count => _tags.Count;

        public void Add(string key, int value) => Put(key, value);
        public void Add(string key, long value) => Put(key, value);
        public void Add(string key, float value) => Put(key, value);
        public void Add(string key, double value) => Put(key, value);
        public void Add(string key, decimal value) => Put(key, value);
        public void Add(string key, string value) => Put(key, value);
        public void Add(string key, char value) => Put(key, value);
        public void Add(string key, bool value) => Put(key, value);
        public void Add(string key, DateTime value) => Put(key, value);

        /// <summary>
        /// A name may be given once.
        /// </summary>
        private void Put(string key, object value)
        {
            _tags.Add(key, value);
        }

        public IEnumerator GetEnumerator()
        {
            return _tags.GetEnumerator();
        }

        public Type GetTypeInternal(object key)
        {
            return _tags[key]?.GetType();
        }
    }
}
