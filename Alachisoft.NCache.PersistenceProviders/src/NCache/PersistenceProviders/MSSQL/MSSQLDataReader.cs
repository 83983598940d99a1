/*
 * Presents an already loaded list of string key-value pairs as an IDataReader by forwarding
 * Current, MoveNext, Reset and Dispose to one enumerator that the constructor takes from that
 * list.
 */
using Alachisoft.NCache.Runtime.DataPersistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.PersistenceProviders.MSSQL
{
    internal class MSSQLDataReader : IDataReader<string, string>
    {
        List<KeyValuePair<string, string>> _dataset { get; }

        IEnumerator<KeyValuePair<string, string>> _iterator;

        /// <summary>
        /// The constructor takes the key-value pairs read from the database
        /// and iterates over them.
        /// </summary>
        /// <param name="dataList">key-value pairs returned by a SQL query.</param>
        public MSSQLDataReader(List<KeyValuePair<string, string>> dataList)
        {
            _dataset = dataList;
            // The enumerator starts before the first pair, so MoveNext must return true before
            // Current is read; changing the list afterwards makes the next MoveNext throw.
            _iterator = dataList.GetEnumerator();
        }



        #region IEnumerator<KeyValuePair<string,string>> Members

        public System.Collections.Generic.KeyValuePair<string, string> Current
        {
            get { return _iterator.Current; }
        }


        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _iterator.Dispose();
        }

        #endregion


        public bool MoveNext()
        {
            return _iterator.MoveNext();
        }

        public void Reset()
        {
            // Puts the enumerator back before the first pair, so the next MoveNext starts again
            // from the first item.
            _iterator.Reset();
        }
    }
}
