using System;
using System.Collections.Generic;
using Alachisoft.NCache.Caching;

namespace Alachisoft.NCache.Storage
{
    public enum StoreAddResult
    {
        Success,
        KeyExists,
        NotEnoughSpace
    }

    public enum StoreInsResult
    {
        Success,
        SuccessOverwrite,
        NotEnoughSpace
    }

    /// <summary>A store whose size also counts the bytes a persistence store holds in memory for it.</summary>
    public interface ISizeableIndexStore
    {
        Alachisoft.NCache.Common.ISizableIndex ISizablePersistenceStore { get; set; }
    }

    /// <summary>
    /// Keeps the entries on the managed heap and keeps count of the bytes they take, against a
    /// limit. Callers serialize access to it.
    /// </summary>
    public class ClrHeapStorageProvider : IDisposable, ISizeableIndexStore
    {
        private Dictionary<object, CacheEntry> _itemDict = new Dictionary<object, CacheEntry>();
        private Dictionary<object, long> _itemSizes = new Dictionary<object, long>();
        private long _dataSize;
        private long _maxSize;

        /// <param name="maxSize">The most bytes the entries may take; zero or less for no limit.</param>
        public ClrHeapStorageProvider(long maxSize)
        {
            _maxSize = maxSize;
        }

        public long Count
        {
            get { return _itemDict.Count; }
        }

        /// <summary>The persistence store whose queued changes count in <see cref="Size"/>.</summary>
        public Alachisoft.NCache.Common.ISizableIndex ISizablePersistenceStore { get; set; }

        public long Size
        {
            get { return _dataSize + (ISizablePersistenceStore != null ? ISizablePersistenceStore.IndexInMemorySize : 0); }
        }

        /// <summary>
        /// Whether the store has room to load a dataset again: its size stays under its maximum
        /// less <paramref name="threshold"/> percent (a store without a maximum always has room).
        /// </summary>
        public bool CanResync(int threshold)
        {
            return _maxSize <= 0 || Size * 100 < _maxSize * (100 - threshold);
        }

        public long MaxSize
        {
            get { return _maxSize; }
            set { _maxSize = value; }
        }

        public object[] Keys
        {
            get
            {
                object[] keys = new object[_itemDict.Count];
                _itemDict.Keys.CopyTo(keys, 0);
                return keys;
            }
        }

        public bool Contains(object key)
        {
            return _itemDict.ContainsKey(key);
        }

        public CacheEntry Get(object key)
        {
            CacheEntry entry;
            _itemDict.TryGetValue(key, out entry);
            return entry;
        }

        public StoreAddResult Add(object key, CacheEntry item)
        {
            if (_itemDict.ContainsKey(key))
                return StoreAddResult.KeyExists;

            long size = SizeOf(key, item);
            if (!HasSpace(size))
                return StoreAddResult.NotEnoughSpace;

            _itemDict[key] = item;
            _itemSizes[key] = size;
            _dataSize += size;
            return StoreAddResult.Success;
        }

        public StoreInsResult Insert(object key, CacheEntry item)
        {
            long oldSize;
            bool exists = _itemSizes.TryGetValue(key, out oldSize);

            long size = SizeOf(key, item);
            if (!HasSpace(size - oldSize))
                return StoreInsResult.NotEnoughSpace;

            _itemDict[key] = item;
            _itemSizes[key] = size;
            _dataSize += size - oldSize;
            return exists ? StoreInsResult.SuccessOverwrite : StoreInsResult.Success;
        }

        public CacheEntry Remove(object key)
        {
            CacheEntry entry;
            if (!_itemDict.TryGetValue(key, out entry))
                return null;

            _itemDict.Remove(key);
            _dataSize -= _itemSizes[key];
            _itemSizes.Remove(key);
            return entry;
        }

        public void Clear()
        {
            _itemDict.Clear();
            _itemSizes.Clear();
            _dataSize = 0;
        }

        public void Dispose()
        {
            Clear();
        }

        private bool HasSpace(long addedSize)
        {
            return _maxSize <= 0 || addedSize <= 0 || _dataSize + addedSize <= _maxSize;
        }

        private static long SizeOf(object key, CacheEntry item)
        {
            string keyString = key as string;
            return (keyString == null ? 0 : keyString.Length * sizeof(char)) + item.DataSize;
        }
    }
}
