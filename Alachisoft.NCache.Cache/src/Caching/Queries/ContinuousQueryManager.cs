using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>
    /// The continuous queries registered on a cache and, for each, the clients that watch it with
    /// the events they want. A query is known by its text and values; the first registration gives
    /// it the id every later one shares.
    /// </summary>
    public class ContinuousQueryManager
    {
        private class Watcher
        {
            public string ClientId;
            public string ClientUniqueId;
            public bool NotifyAdd;
            public bool NotifyUpdate;
            public bool NotifyRemove;
            public QueryDataFilters DataFilters;
        }

        private readonly object _sync = new object();
        // query text and values -> the query
        private readonly Dictionary<string, ContinuousQuery> _byText = new Dictionary<string, ContinuousQuery>(StringComparer.Ordinal);
        // query id -> its watchers, keyed by client unique id
        private readonly Dictionary<string, Dictionary<string, Watcher>> _watchers = new Dictionary<string, Dictionary<string, Watcher>>(StringComparer.Ordinal);

        /// <summary>The registered query of this text and these values, or a new one with a new id.</summary>
        public ContinuousQuery GetCQ(string query, IDictionary values)
        {
            lock (_sync)
            {
                ContinuousQuery cq;
                if (_byText.TryGetValue(TextKey(query, values), out cq))
                    return cq;
                return new ContinuousQuery(query, values, Guid.NewGuid().ToString());
            }
        }

        public bool Exists(ContinuousQuery query)
        {
            lock (_sync)
            {
                return query != null && query.UniqueId != null && _watchers.ContainsKey(query.UniqueId);
            }
        }

        public void Register(ContinuousQuery query, string clientId, string clientUniqueId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, QueryDataFilters datafilters)
        {
            lock (_sync)
            {
                _byText[TextKey(query.CommandText, query.AttributeValues)] = query;
                _watchers[query.UniqueId] = new Dictionary<string, Watcher>(StringComparer.Ordinal);
                Update(query, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, datafilters);
            }
        }

        /// <summary>Adds the client to the query's watchers, or sets the events it wants when it watches already.</summary>
        public void Update(ContinuousQuery query, string clientId, string clientUniqueId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, QueryDataFilters datafilters)
        {
            lock (_sync)
            {
                Dictionary<string, Watcher> watchers;
                if (!_watchers.TryGetValue(query.UniqueId, out watchers))
                    return;
                watchers[clientUniqueId ?? string.Empty] = new Watcher
                {
                    ClientId = clientId,
                    ClientUniqueId = clientUniqueId,
                    NotifyAdd = notifyAdd,
                    NotifyUpdate = notifyUpdate,
                    NotifyRemove = notifyRemove,
                    DataFilters = datafilters
                };
            }
        }

        /// <summary>Takes the client off the query; true when no client watches it any more and the query is dropped.</summary>
        public bool UnRegister(string serverUniqueId, string clientUniqueId, string clientId)
        {
            lock (_sync)
            {
                Dictionary<string, Watcher> watchers;
                if (serverUniqueId == null || !_watchers.TryGetValue(serverUniqueId, out watchers))
                    return false;
                Watcher watcher;
                if (watchers.TryGetValue(clientUniqueId ?? string.Empty, out watcher) && watcher.ClientId == clientId)
                    watchers.Remove(clientUniqueId ?? string.Empty);
                if (watchers.Count > 0)
                    return false;

                _watchers.Remove(serverUniqueId);
                string text = null;
                foreach (KeyValuePair<string, ContinuousQuery> entry in _byText)
                    if (entry.Value.UniqueId == serverUniqueId) text = entry.Key;
                if (text != null)
                    _byText.Remove(text);
                return true;
            }
        }

        private static string TextKey(string query, IDictionary values)
        {
            StringBuilder key = new StringBuilder(query);
            if (values != null)
            {
                List<string> pairs = new List<string>();
                foreach (DictionaryEntry value in values)
                    pairs.Add(value.Key + "=" + ValueText(value.Value));
                pairs.Sort(StringComparer.Ordinal);
                foreach (string pair in pairs)
                    key.Append('\u0001').Append(pair);
            }
            return key.ToString();
        }

        private static string ValueText(object value)
        {
            IEnumerable list = value as IEnumerable;
            if (list == null || value is string)
                return Convert.ToString(value);
            StringBuilder text = new StringBuilder("[");
            foreach (object item in list)
                text.Append(Convert.ToString(item)).Append(',');
            return text.Append(']').ToString();
        }
    }
}
