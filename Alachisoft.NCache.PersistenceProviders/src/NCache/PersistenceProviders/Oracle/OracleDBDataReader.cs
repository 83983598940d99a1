/*
 * Wraps a list of string key/value pairs in the cache's data-reader interface, so callers walk the
 * pairs with MoveNext and Current and release the underlying enumerator with Dispose.
 */
using System;
using Alachisoft.NCache.Runtime.DataPersistence;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.PersistenceProviders.Oracle
{
    class OracleDBDataReader : IDataReader<string, string>, IDisposable
    {
        IEnumerator<KeyValuePair<string, string>> _iterator;

        /// <summary>
        /// The enumerator is taken once, here, so later changes to the list are not part of this
        /// reader's walk.
        /// </summary>
        public OracleDBDataReader(List<KeyValuePair<string, string>> dataList)
        {
            _iterator = dataList.GetEnumerator();
        }

        public KeyValuePair<string, string> Current { get { return _iterator.Current; } }

        public void Dispose()
        {
            _iterator.Dispose();
        }

        public bool MoveNext()
        {
            return _iterator.MoveNext();
        }

        public void Reset()
        {
            _iterator.Reset();
        }
    }
}
