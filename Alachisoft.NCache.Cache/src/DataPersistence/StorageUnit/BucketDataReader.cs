/*
 * Wraps a reader of string keys and serialized string values. Each value is turned back into an
 * object when Current is read, and MoveNext, Reset and Dispose go straight to the wrapped reader.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    internal class BucketDataReader : IDataReader<string, object>
    {
        private IDataReader<string, string> _dataReader;

        public BucketDataReader(IDataReader<string, string> dataReader)
        {
            // A null reader is refused here, so the other members can use it without checks.
            if (dataReader == null) throw new ArgumentException("Enumerator can not be null.");
            _dataReader = dataReader;
        }

        /// <summary>
        /// The key passes through unchanged; only the value goes through
        /// PersistenceStoreSerializer.
        /// </summary>
        public KeyValuePair<string, object> Current
        {
            get
            {
                var currentKVPair = _dataReader.Current;
                return new KeyValuePair<string, object>(currentKVPair.Key, Deserialize(currentKVPair.Value));
            }
        }

        public bool MoveNext()
        {
            return _dataReader.MoveNext();
        }

        public void Reset()
        {
            _dataReader.Reset();
        }
        public void Dispose()
        {
            _dataReader?.Dispose();
        }

        private object Deserialize(string json)
        {
            return PersistenceStoreSerializer.DeserializeData(json);
        }


    }
}
