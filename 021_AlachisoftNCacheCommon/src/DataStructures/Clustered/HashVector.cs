using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>
    /// Keyed table used for data structure contents and bulk results.
    /// </summary>
    public class HashVector<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public HashVector()
        {
        }

        public HashVector(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public HashVector(IEqualityComparer<TKey> comparer) : base(comparer)
        {
        }
    }

    /// <summary>
    /// Untyped keyed table, for results whose values differ in type.
    /// </summary>
    public class HashVector : Hashtable
    {
    }
}
