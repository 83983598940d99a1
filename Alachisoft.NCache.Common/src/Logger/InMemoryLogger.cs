using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>
    /// Keeps the latest operations seen for one cache in memory, for detail logging of a bridge
    /// link; each entry also goes to the given log at debug level.
    /// </summary>
    public class InMemoryLogger
    {
        private const int Capacity = 1000;
        private readonly Queue<string> _entries = new Queue<string>();
        private string _cacheName;
        private string _direction;
        private ILogger _log;

        public void Initialize(string cacheName, string direction, ILogger log)
        {
            _cacheName = cacheName;
            _direction = direction;
            _log = log;
        }

        public void Add(string key, object operation)
        {
            string entry = DateTime.Now.ToString("HH:mm:ss.fff") + " " + _direction + " " + _cacheName + " " + key + " " + operation;
            lock (_entries)
            {
                if (_entries.Count == Capacity) _entries.Dequeue();
                _entries.Enqueue(entry);
            }
            if (_log != null && _log.IsDebugEnabled) _log.Debug("InMemoryLogger", entry);
        }

        /// <summary>The entries kept, oldest first.</summary>
        public string[] Entries
        {
            get { lock (_entries) return _entries.ToArray(); }
        }
    }
}
