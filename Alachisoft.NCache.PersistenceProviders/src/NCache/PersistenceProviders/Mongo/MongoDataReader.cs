/*
 * Presents a sequence of MongoItem documents as a key/value reader. The constructor takes one
 * enumerator from the sequence, using an empty sequence in place of null. MoveNext, Current, Reset
 * and Dispose all act on that single enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;

namespace Alachisoft.NCache.PersistenceProviders.Mongo
{
    internal class MongoDataReader : Runtime.DataPersistence.IDataReader<string, string>
    {
        private IEnumerator<MongoItem> _enumerator;
        private IEnumerable<MongoItem> _resultSet;

        public MongoDataReader(IEnumerable<MongoItem> resultSet)
        {
            if (resultSet == null)
            {
                _resultSet = Enumerable.Empty<MongoItem>();
            }
            else
            {
                _resultSet = resultSet;
            }

            _enumerator = _resultSet.GetEnumerator();
        }

        /// <summary>
        /// Valid only after MoveNext has returned true. Each read builds a new pair from the
        /// current item's Key and Value.
        /// </summary>
        public KeyValuePair<string, string> Current
        {
            get
            {
                MongoItem item = _enumerator.Current;
                return new KeyValuePair<string, string>(item.Key, item.Value);
            }
        }

        public void Dispose()
        {
            _enumerator?.Dispose();
        }

        public bool MoveNext()
        {
            return _enumerator.MoveNext();
        }

        public void Reset()
        {
            _enumerator.Reset();
        }

        internal static Runtime.DataPersistence.IDataReader<string,string> GetEmptyReader()
        {
            return new MongoDataReader(Enumerable.Empty<MongoItem>());
        }
    }
}
