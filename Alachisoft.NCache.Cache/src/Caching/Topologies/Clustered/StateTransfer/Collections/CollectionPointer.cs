using System.Collections;
using Alachisoft.NCache.Caching.DataTypes.Collection;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections
{
    /// <summary>
    /// Walks the items of one collection's state, a batch at a time, for state transfer: each
    /// batch holds items up to a threshold of bytes (at least one item).
    /// </summary>
    public class CollectionPointer
    {
        private readonly IEnumerator _items;
        private bool _hasMoreData;

        public CollectionPointer(string key, CollectionState state)
        {
            Key = key;
            _items = state.Data == null ? new ArrayList().GetEnumerator() : state.Data.GetEnumerator();
            _hasMoreData = _items.MoveNext();
        }

        public string Key { get; }

        public bool HasMoreData
        {
            get { return _hasMoreData; }
        }

        /// <summary>The next items, up to <paramref name="threshold"/> bytes.</summary>
        public DataTransferOperation GetTransferableOperationForBridge(long threshold)
        {
            ArrayList items = new ArrayList();
            int size = 0;
            while (_hasMoreData && (items.Count == 0 || size < threshold))
            {
                items.Add(_items.Current);
                size += SizeOf(_items.Current);
                _hasMoreData = _items.MoveNext();
            }
            return new DataTransferOperation { Key = Key, Data = items, Size = size };
        }

        protected virtual int SizeOf(object item)
        {
            CollectionValue value = item as CollectionValue;
            return value != null && value.Value != null ? value.Value.Size : 0;
        }
    }

    /// <summary>A dictionary's pointer: each pair's size counts its key as well.</summary>
    public class DictionaryPointer : CollectionPointer
    {
        public DictionaryPointer(string key, CollectionState state) : base(key, state)
        {
        }

        protected override int SizeOf(object item)
        {
            DictionaryValue pair = item as DictionaryValue;
            return base.SizeOf(item) + (pair != null && pair.Key != null ? pair.Key.Length * sizeof(char) : 0);
        }
    }
}
