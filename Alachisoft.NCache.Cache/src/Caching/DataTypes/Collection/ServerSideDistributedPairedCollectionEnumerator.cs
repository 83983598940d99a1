/*
 * Pages through a dictionary data type held on this server. Whenever the buffered chunk runs out,
 * it calls GetCollectionChunk on the local cache and keeps the response's next index, version and
 * last-chunk flag to shape the following request. MoveNext then uses up the buffered chunk one
 * position at a time, turning each string key and JSON value into a typed pair. Reset drops the
 * buffer and zeroes the index, version and position, so the next MoveNext asks for a chunk again
 * starting from index zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Serialization.JSON;

namespace Alachisoft.NCache.Caching.DataTypes.Collection
{
    /// <summary>
    /// Walks a dictionary data type held in a cache on this server, one chunk at a time, giving the
    /// keys, the values or both as the filter asks.
    /// </summary>
    public class ServerSideDistributedPairedCollectionEnumerator<TKey, TValue> : IEnumerator<KeyValuePair<TKey, TValue>>
    {
        private readonly Cache _cache;
        private readonly string _name;
        private readonly DistributedDataType _type;
        private readonly KeyValuePairedEnumerationFilter _filter;
        /// <summary>
        /// One context, built once, marks every chunk request this enumerator sends as a
        /// distributed cache operation.
        /// </summary>
        private readonly OperationContext _context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.DistributedCacheOperation);
        /// <summary>
        /// The buffered chunk, the read position inside it, the index and version to send with the
        /// next request, and whether the server called the current chunk the last.
        /// </summary>
        private IList<KeyValuePair<string, ExtendedJsonValueBase>> _chunk;
        private int _position, _nextIndex, _version;
        private bool _lastChunk;
        private KeyValuePair<TKey, TValue> _current;

        public ServerSideDistributedPairedCollectionEnumerator(Cache cache, string name, DistributedDataType type, KeyValuePairedEnumerationFilter filter)
        {
            _cache = cache;
            _name = name;
            _type = type;
            _filter = filter;
        }

        public KeyValuePair<TKey, TValue> Current { get { return _current; } }

        object IEnumerator.Current { get { return _current; } }

        public bool MoveNext()
        {
            // This loops instead of fetching once, so an empty chunk that is not the last is
            // skipped by asking for the next one. For example, a chunk of 3 items serves positions
            // 0 to 2, and at position 3 a new request goes out with the stored index and version.
            while (_chunk == null || _position >= _chunk.Count)
            {
                // Enumeration ends only after the last chunk is used up; a null chunk always
                // forces a first request.
                if (_chunk != null && _lastChunk) return false;
                GetDictionaryChunkOperation operation = new GetDictionaryChunkOperation(_name, _type, null, TimeSpan.Zero)
                {
                    Index = _nextIndex,
                    Version = _version,
                    Filter = _filter
                };
                GetPairedCollectionChunkResponse response = (GetPairedCollectionChunkResponse)_cache.GetCollectionChunk(operation, _context);
                _chunk = response.DataChunk;
                _nextIndex = response.NextIndex;
                _version = response.Version;
                _lastChunk = response.IsLastChunk;
                _position = 0;
            }

            KeyValuePair<string, ExtendedJsonValueBase> pair = _chunk[_position++];
            // With the Keys filter, values are not deserialized and become default(TValue), for
            // example 0 for int or null for a reference type.
            TValue value = _filter == KeyValuePairedEnumerationFilter.Keys ? default(TValue) : (TValue)JsonHelper.GetSafeDeserializeValue(pair.Value);
            // Keys arrive as strings, so the cast through object succeeds only when TKey is string
            // or object; any other TKey throws InvalidCastException.
            _current = new KeyValuePair<TKey, TValue>((TKey)(object)pair.Key, value);
            return true;
        }

        public void Reset()
        {
            _chunk = null;
            _nextIndex = _version = _position = 0;
        }

        public void Dispose()
        {
        }
    }
}
