using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>
    /// Keeps the entries added during the last few seconds, oldest first; older entries slide out
    /// as new ones are added or the index is read. Not thread safe: callers lock around it.
    /// </summary>
    public class SlidingIndex<T>
    {
        private readonly TimeSpan _window;
        private readonly LinkedList<KeyValuePair<DateTime, T>> _entries = new LinkedList<KeyValuePair<DateTime, T>>();

        /// <param name="windowSeconds">How long, in seconds, an entry stays in the index.</param>
        public SlidingIndex(int windowSeconds)
        {
            _window = TimeSpan.FromSeconds(windowSeconds);
        }

        public void AddToIndex(T entry)
        {
            DateTime now = DateTime.UtcNow;
            Slide(now);
            _entries.AddLast(new KeyValuePair<DateTime, T>(now, entry));
        }

        /// <summary>
        /// Entries still in the window, oldest first.
        /// </summary>
        /// <param name="snapshot">True walks a copy, so the index may change during the walk;
        /// false walks the index itself.</param>
        public IEnumerator<T> GetCurrentData(bool snapshot)
        {
            Slide(DateTime.UtcNow);
            IEnumerable<KeyValuePair<DateTime, T>> source = snapshot
                ? new List<KeyValuePair<DateTime, T>>(_entries)
                : _entries;
            foreach (KeyValuePair<DateTime, T> entry in source)
                yield return entry.Value;
        }

        private void Slide(DateTime now)
        {
            while (_entries.First != null && now - _entries.First.Value.Key > _window)
                _entries.RemoveFirst();
        }
    }
}
