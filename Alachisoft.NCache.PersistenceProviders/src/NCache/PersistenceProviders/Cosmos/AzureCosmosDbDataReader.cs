/*
 * Adapts an enumerator of CosmosItem records into the key/value reader that the persistence
 * interface expects, turning each item's Key and Value into a string pair. MoveNext, Reset and
 * Dispose pass straight through to the wrapped enumerator, so Current is only meaningful after
 * MoveNext has returned true.
 */
using Alachisoft.NCache.Runtime.DataPersistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.PersistenceProviders.Cosmos
{
    class AzureCosmosDbDataReader : IDataReader<string, string>
    {
        #region [ Fields ]

        IEnumerator<CosmosItem> _enumerator;

        #endregion

        public AzureCosmosDbDataReader(IEnumerator<CosmosItem> enumerator)
        {
            // A null enumerator is rejected here because every member uses it without checking.
            if (enumerator == null)
                throw new ArgumentException("Enumerator can not be null.");
            this._enumerator = enumerator;
        }

        #region [ Interface Methods ]

        public KeyValuePair<string, string> Current
        {
            get 
            {
                CosmosItem current = _enumerator.Current;
                return new KeyValuePair<string, string>(current.Key, current.Value);
            }
        }

        public void Dispose()
        {
            _enumerator.Dispose();
        }

        public bool MoveNext()
        {
            return _enumerator.MoveNext();
        }

        public void Reset()
        {
            _enumerator.Reset();
        }

        #endregion

        #region [ Public Methods ]

        public static IDataReader<string, string> GetEmptyReader()
        {
            // Wrapping an empty sequence gives callers a reader whose first MoveNext returns
            // false.
            var emptyEnumerator = Enumerable.Empty<CosmosItem>().GetEnumerator();

            return new AzureCosmosDbDataReader(emptyEnumerator);
        }
        #endregion
    }
}
