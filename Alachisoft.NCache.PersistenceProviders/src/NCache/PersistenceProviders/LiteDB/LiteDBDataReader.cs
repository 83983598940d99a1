/*
 * Adapts LiteDB documents to the cache's key/value reader, turning each document's _id and Value
 * into one pair. MoveNext, Current and Reset pass straight through to the enumerator. On an I/O
 * error they drop the shared dataset handle before rethrowing, so the next GetDatabase call opens
 * a new one. Dispose closes the enumerator first and then, if it owns the lock, releases the read
 * lock that was taken for this reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.PersistenceProviders.LiteDB
{
    /// <summary>
    /// Wraps a LiteDB enumerator. An I/O error marks the dataset for reopening, then is rethrown.
    /// </summary>
    internal class LiteDBDataReader : IDataReader<string, string>
    {
        private IEnumerator<LiteDBEntry> _enumerator;
        /// <summary>
        /// May be null, as in the empty reader, which is why every call on it uses ?.
        /// </summary>
        private LiteDataset _liteDataset;
        /// <summary>
        /// When true, Dispose calls ReleaseReadLock; the last release also closes the database and
        /// its lock file.
        /// </summary>
        private bool _releaseHandleOnDispose;

        public LiteDBDataReader(LiteDataset liteDatabase, IEnumerator<LiteDBEntry> enumerator, bool releaseHandleOnDispose)
        {
            _liteDataset = liteDatabase;
            // A null dataset is accepted, but a null enumerator is not.
            if (enumerator == null)
            {
                throw new ArgumentException("Enumerator can not be null.");
            }

            _enumerator = enumerator;
            _releaseHandleOnDispose = releaseHandleOnDispose;
        }

        public KeyValuePair<string, string> Current
        {
            get
            {
                try
                {
                    var entry = _enumerator.Current;
                    return new KeyValuePair<string, string>(
                        entry._id,
                        entry.Value);
                }
                catch (System.IO.IOException)
                {
                    _liteDataset?.MarkDBforReinitialization();
                    throw;
                }
            }
        }

        public bool MoveNext()
        {
            try
            {
                return _enumerator.MoveNext();
            }
            catch (System.IO.IOException)
            {
                _liteDataset?.MarkDBforReinitialization();
                throw;
            }
        }

        public void Reset()
        {
            try
            {
                _enumerator.Reset();
            }
            catch (System.IO.IOException)
            {
                _liteDataset?.MarkDBforReinitialization();
                throw;
            }
        }

        /// <summary>
        /// Releases the read lock only when this reader was given ownership of it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _enumerator.Dispose();
            }
            finally
            {
                // Sits in finally so the count still drops if the enumerator's Dispose throws;
                // otherwise LiteDataset.Dispose would wait up to 15 seconds for this reader.
                if (_releaseHandleOnDispose)
                {
                    _liteDataset?.ReleaseReadLock();
                }
            }
        }

        #region "Helper functions"

        /// <summary>
        /// Has no dataset and owns no lock, so disposing it does nothing.
        /// </summary>
        public static IDataReader<string, string> GetEmptyReader()
        {
            return new LiteDBDataReader(null, Enumerable.Empty<LiteDBEntry>().GetEnumerator(), false);
        }
        #endregion
    }
}
