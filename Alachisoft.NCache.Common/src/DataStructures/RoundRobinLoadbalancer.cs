using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>
    /// Hands out its keys in turn, starting over after the last; a key added twice is kept once.
    /// </summary>
    public class RoundRobinLoadbalancer<T>
    {
        private readonly List<T> _keys = new List<T>();
        private int _next;

        public List<T> Keys
        {
            get { return _keys; }
        }

        public void Add(T key)
        {
            if (!_keys.Contains(key)) _keys.Add(key);
        }

        public void Remove(T key)
        {
            int index = _keys.IndexOf(key);
            if (index < 0) return;
            _keys.RemoveAt(index);
            if (index < _next) _next--;
        }

        public T GetNext()
        {
            if (_keys.Count == 0) return default(T);
            if (_next >= _keys.Count) _next = 0;
            return _keys[_next++];
        }
    }
}
