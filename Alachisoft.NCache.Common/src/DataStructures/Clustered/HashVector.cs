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

        private Dictionary<TKey, TValue> _transactionStart;

        /// <summary>Remembers the pairs, so a rollback can put them back.</summary>
        public bool BeginTransaction()
        {
            _transactionStart = new Dictionary<TKey, TValue>(this, Comparer);
            return true;
        }

        public void CommitTransaction()
        {
            _transactionStart = null;
        }

        public void RollbackTransaction()
        {
            if (_transactionStart == null)
                return;
            Clear();
            foreach (KeyValuePair<TKey, TValue> pair in _transactionStart)
                Add(pair.Key, pair.Value);
            _transactionStart = null;
        }
    }

    /// <summary>
    /// Untyped keyed table, for results whose values differ in type.
    /// </summary>
    public class HashVector : Hashtable
    {
    }
}
