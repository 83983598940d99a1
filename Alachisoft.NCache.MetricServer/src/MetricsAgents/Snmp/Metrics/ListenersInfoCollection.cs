/*
 * Publishes the currently registered listeners as a read-only SNMP table, with one index column
 * and one text column per instance. AddListenerInfo and RemoveListenerInfo edit a dictionary keyed
 * by instance id and set a dirty flag. The Objects getter feeds the matching done in GetObject and
 * GetNextObject, and it rebuilds the cached row objects only when that flag is set. Edits,
 * rebuilds and lookups all take the same lock, so they never interleave.
 */
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;
using Lextm.SharpSnmpLib;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    public class ListenersInfoCollection : TableObject, ISnmpCollection
    {
        /// <summary>
        /// Maps instance id to its formatted description; the dictionary's enumeration order
        /// decides the row numbers.
        /// </summary>
        IDictionary<string, string> _instances = new Dictionary<string, string>();

        /// <summary>
        /// Cached rows, holding all index cells first and then all text cells, rebuilt from the
        /// dictionary only when the dirty flag is set.
        /// </summary>
        IList<ScalarObject> _listenerInfoInstances = new List<ScalarObject>();

        object _mutex = new object();

        /// <summary>
        /// Set by every add or remove so that the next read of Objects rebuilds the cached rows.
        /// </summary>
        private bool isListUpdated = false;

        protected override IEnumerable<ScalarObject> Objects
        {
            get
            {
                return GetListenersList();
            }
        }
        public ScalarObject GetNextObject(ObjectIdentifier id)
        {
            lock (_mutex)
            {
                return MatchGetNext(id);
            }
        }

        public ScalarObject GetObject(ObjectIdentifier id)
        {
            lock (_mutex)
            {
                return MatchGet(id);
            }
        }

        internal void AddListenerInfo(string instanceId, IPEndPoint ipEndPoint, Publisher publisher, List<string> counterParams)
        {
            lock (_mutex)
            {
                // A duplicate id is ignored, so the first description recorded for an instance
                // stays until that instance is removed.
                if (!_instances.ContainsKey(instanceId))
                {
                    string listenerInfo = CreateListenerInfo(ipEndPoint, publisher, counterParams);

                    _instances[instanceId] = listenerInfo;

                    isListUpdated = true;
                }
            }
        }

        internal void RemoveListenerInfo(string instanceId)
        {
            lock (_mutex)
            {
                _instances.Remove(instanceId);
                // Set even when the id was absent, which only costs one extra rebuild.
                isListUpdated = true;
            }
        }

        private string CreateListenerInfo(IPEndPoint ipEndPoint, Publisher publisher, List<string> counterParams)
        {
            // With null counterParams the stored description stays empty, but the instance still
            // gets a row.
            string listenerInfo = string.Empty;

            if (counterParams != null)
            {
                string metricsParams = string.Join(",", counterParams);

                listenerInfo = string.Format("{0} : [{1}] => {2}.", publisher.ToString(), metricsParams, ipEndPoint.ToString());
            }

            return listenerInfo;
        }

        private IEnumerable<ScalarObject> GetListenersList()
        {
            lock (_mutex)
            {
                if (isListUpdated)
                {
                    _listenerInfoInstances.Clear();

                    // Rows are numbered from 1, so two instances give the list index 1, index 2,
                    // text 1, text 2. Because numbers follow enumeration order, removing one
                    // instance can renumber the others.
                    for (int index = 1; index <= _instances.Count; index++)
                    {
                        _listenerInfoInstances.Add(new ListenerIndex(index));
                    }

                    int infoIndex = 1;

                    foreach (var listenerInfo in _instances.Values)
                    {
                        _listenerInfoInstances.Add(new ListenerInfo(infoIndex++, listenerInfo));
                    }

                    isListUpdated = false;
                }

                // Returns the shared cached list itself, not a copy.
                return _listenerInfoInstances;
            }
        }

        internal class ListenerInfo : ScalarObject
        {
            private string _listenerInfo = string.Empty;

            public ListenerInfo(int index, string listenerInfo) : base("1.3.6.1.4.1.12.1.5.1.2.{0}", index)
            {
                _listenerInfo = listenerInfo;
            }

            public override ISnmpData Data
            {
                get { return new OctetString(_listenerInfo); }
                // Writes are refused, so the table is read-only over SNMP.
                set { throw new AccessFailureException(); }
            }
        }

        internal class ListenerIndex : ScalarObject
        {
            private readonly ISnmpData _data;

            public ListenerIndex(int index) : base("1.3.6.1.4.1.12.1.5.1.1.{0}", index)
            {
                // The index cell's value is its own row number.
                _data = new Integer32(index);
            }

            public override ISnmpData Data
            {
                get { return _data; }
                set { throw new AccessFailureException(); }
            }
        }
    }
}
