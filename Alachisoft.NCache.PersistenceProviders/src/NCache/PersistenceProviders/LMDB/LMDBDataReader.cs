/*
 * Exposes an enumeration of raw LMDB key/value pairs as string pairs, decoding each pair as UTF-8
 * when it is read. It also owns the read-side resources behind that enumeration: an optional
 * cursor, the read transaction, and the read lock taken on the dataset when that transaction
 * began.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using LightningDB;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.PersistenceProviders.LMDB
{
    class LMDBDataReader : IDataReader<string, string>
    {
        IEnumerator<(MDBValue key, MDBValue value)> _enumerator;
        LMDBDataset _dataset;
        private LightningTransaction _transaction;
        private LightningCursor _cursor;

        public LMDBDataReader(IEnumerator<(MDBValue key, MDBValue value)> enumerator, LMDBDataset lmdbDataset, LightningTransaction transaction, LightningCursor cursor = null)
        {
            if (enumerator == null)
                throw new ArgumentException("Enumerator can not be null.");

            _enumerator = enumerator;
            _dataset = lmdbDataset;
            _transaction = transaction;
            _cursor = cursor;
        }

        public KeyValuePair<string, string> Current
        {
            get
            {
                var current = _enumerator.Current;
                // Each access copies the key and value bytes into new arrays and decodes them
                // again, so repeated reads of Current allocate fresh strings.
                return new KeyValuePair<string, string>(Deserialize(current.key.CopyToNewArray()), Deserialize(current.value.CopyToNewArray()));
            }
        }

        public bool MoveNext()
        {
            return _enumerator.MoveNext();
        }

        public void Reset()
        {
            _enumerator.Reset();
        }

        public void Dispose()
        {
            // LightningDB cursors are not released with their transaction and throw from their finalizer.
            _cursor?.Dispose();
            // The cursor is released first, then the transaction, and only then the dataset's read
            // lock. ReaderWriterLockSlim requires that release on the thread that took the lock.
            // For the empty reader, all three are null and nothing is released.
            _transaction?.Dispose();
            _dataset?.ExitReadTransaction();
        }

        public static IDataReader<string, string> GetEmptyReader()
        {
            return new LMDBDataReader(Enumerable.Empty<(MDBValue, MDBValue)>().GetEnumerator(), null, null);
        }

        string Deserialize(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
    }
}
