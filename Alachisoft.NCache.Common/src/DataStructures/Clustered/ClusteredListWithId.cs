using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.JSON;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>
    /// Contents of a list data structure. Every value added gets an id of its own, which the
    /// persistence store keys it by; a value that has one already (loaded from the store, carried
    /// from another member) keeps it, and new ids go past every id the list holds. The sizes
    /// handed back are the values' in-memory sizes.
    /// </summary>
    public class ClusteredListWithId<T> : ClusteredList<T> where T : ExtendedJsonValueBase
    {
        private int _lastId;

        /// <summary>
        /// Adds the items at the end; <paramref name="version"/> is the id of the item they follow,
        /// int.MinValue when the list was empty (the persistence store links them after it).
        /// </summary>
        public void AddRange(IEnumerable<T> items, out int size, out int version)
        {
            version = Count > 0 ? this[Count - 1].Id : int.MinValue;
            size = 0;
            foreach (T item in items)
            {
                if (item.Id == 0) item.Id = ++_lastId;
                Add(item);
                size += item.InMemorySize;
            }
        }

        /// <summary>Adds <paramref name="item"/> at the end with the id it has.</summary>
        public new void Add(T item)
        {
            if (item.Id > _lastId) _lastId = item.Id;
            base.Add(item);
        }

        /// <summary><paramref name="version"/> is the id of the item the new one goes before, int.MinValue when the list was empty.</summary>
        public void InsertAtHead(T item, out int size, out int version)
        {
            Insert(0, item, out version);
            size = item.InMemorySize;
        }

        public void InsertAtTail(T item, out int size, out int version)
        {
            AddRange(new[] { item }, out size, out version);
        }

        /// <summary>
        /// <paramref name="adjacentItemId"/> is the id of the item now before the new one (the persistence
        /// store links it after that item); at the head, of the item after it; int.MinValue when there is none.
        /// </summary>
        public void Insert(int index, T item, out int adjacentItemId)
        {
            item.Id = ++_lastId;
            Insert(index, item);
            int adjacent = index > 0 ? index - 1 : 1;
            adjacentItemId = adjacent < Count ? this[adjacent].Id : int.MinValue;
        }

        /// <summary>Puts <paramref name="item"/> in the place of the one at <paramref name="index"/>, which is returned.</summary>
        public T Update(int index, T item, out int oldSize)
        {
            T old = this[index];
            item.Id = old.Id;
            this[index] = item;
            oldSize = old.InMemorySize;
            return old;
        }

        public T RemoveAt(int index, out int size)
        {
            T item = this[index];
            RemoveAt(index);
            size = item.InMemorySize;
            return item;
        }

        /// <summary>Removes up to <paramref name="count"/> items from <paramref name="index"/>; they come back when <paramref name="returnRemoved"/> is set.</summary>
        public ClusteredList<T> RemoveRange(int index, int count, bool returnRemoved, out int size)
        {
            ClusteredList<T> removed = GetRange(index, count);
            RemoveRange(index, removed.Count);
            size = removed.Sum(item => item.InMemorySize);
            return returnRemoved ? removed : null;
        }

        /// <summary>Keeps the items from <paramref name="start"/> to <paramref name="end"/>, both included, and removes the rest.</summary>
        public ClusteredList<T> Trim(int start, int end, bool returnRemoved, out int size)
        {
            ClusteredList<T> removed = new ClusteredList<T>(this.Where((item, i) => i < start || i > end));
            ClusteredList<T> kept = new ClusteredList<T>(this.Where((item, i) => i >= start && i <= end));
            Clear();
            AddRange(kept);
            size = removed.Sum(item => item.InMemorySize);
            return returnRemoved ? removed : null;
        }

        /// <summary>Up to <paramref name="count"/> items from <paramref name="index"/>; fewer near the end.</summary>
        public new ClusteredList<T> GetRange(int index, int count)
        {
            return new ClusteredList<T>(this.Skip(index).Take(count));
        }
    }
}
