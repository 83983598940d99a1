/*
 * Per-instance SNMP counter table that subclasses fill with a counter-name-to-OID map and a base
 * OID. PopulateCountersInitially creates the row-index scalar and one placeholder
 * SnmpCounterObject per mapped OID for a row. InitializeCounterValue then sets a counter's type by
 * name, and UpdateCounterData sets its value by name. The first UpdateCounterData call also runs
 * the subclass's PublishMetaInfo. All three mutators share _counterLock.
 */
using Alachisoft.NCache.Common.Snmp.Oids;
using Alachisoft.NCache.Common.Monitoring;
using Lextm.SharpSnmpLib;
using System.Collections.Generic;
using System.Linq;
using Integer=Lextm.SharpSnmpLib.Integer32;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    public interface ICounterCollection
    {
        IDictionary<string, ScalarObject> cacheIndex { get; }
        IDictionary<string, SnmpCounterObject> Counters { get; }

        void PopulateCountersInitially(int countRows);
        void InitializeCounterValue(string counterName, CounterMetadata counterMetadata);
        void UpdateCounterData(string counterName, double data, List<string> counterParams);
    }
    public abstract class CounterCollectionBase : ICounterCollection
    {
        /// <summary>
        /// Keyed by the column OID from _counterToOidMapping, without a row suffix; each value's
        /// own OID carries the row number.
        /// </summary>
        protected IDictionary<string, SnmpCounterObject> _counters =
            new Dictionary<string, SnmpCounterObject>();
        protected IDictionary<string, string> _counterToOidMapping =
            new Dictionary<string, string>();
        /// <summary>
        /// Keyed by base OID plus row. A second PopulateCountersInitially call with a new row adds
        /// another index entry but no new counters, since counter keys ignore the row.
        /// </summary>
        private IDictionary<string, ScalarObject> _cacheIndex =
            new Dictionary<string, ScalarObject>();
        protected object _counterLock = new object();
        protected string _baseOid = string.Empty;
        /// <summary>
        /// Set after the first UpdateCounterData so that PublishMetaInfo runs once per collection.
        /// </summary>
        protected bool isMetaInfoPublished = false;


        private const int NCACHE_OID_LENGTH = 11;


        protected abstract void PublishMetaInfo(List<string> counterParams);

        public IDictionary<string, SnmpCounterObject> Counters
        {
            get { return _counters; }
        }

        public IDictionary<string, ScalarObject> cacheIndex
        {
            get { return _cacheIndex; }
        }

        public void PopulateCountersInitially(int rowNumber)
        {
            lock (_counterLock)
            {
                var cacheOid = string.Format(_baseOid + ".{0}", rowNumber);

                if (!cacheIndex.Keys.Contains(cacheOid))
                {
                    cacheIndex.Add(cacheOid, new CacheIndex(_baseOid, rowNumber));
                }

                foreach (var oid in _counterToOidMapping.Values)
                {
                    // Existing entries are kept, so repeated calls never reset a counter's type or
                    // value. New entries start with an SNMP Null value.
                    if (!_counters.ContainsKey(oid))
                        _counters.Add(oid,
                            new SnmpCounterObject(new ObjectIdentifier(string.Format(oid + ".{0}", rowNumber)),
                                new Null()));
                }

            }
        }

        public void InitializeCounterValue(string counterName, CounterMetadata counterMetadata)
        {
            lock (_counterLock)
            {
                SnmpCounterObject counterObject;

                var mappedToSnmpCounter =
                    _counterToOidMapping.ContainsKey(counterName);

                // Names missing from the mapping, and mapped OIDs not yet populated, are ignored
                // without error.
                if (mappedToSnmpCounter && _counters.TryGetValue(_counterToOidMapping[counterName],
                     out counterObject))
                {
                    counterObject.CounterType = counterMetadata.Type;
                }

            }
        }



        public void UpdateCounterData(string counterName, double data, List<string> counterParams)
        {
            lock (_counterLock)
            {
                if (!isMetaInfoPublished)
                {
                    // Runs before the value is stored; if it throws, the flag stays false and the
                    // next update tries again.
                    PublishMetaInfo(counterParams);
                    isMetaInfoPublished = true;
                }
                SnmpCounterObject counterObject;

                var mappedToSnmpCounter =
                    _counterToOidMapping.ContainsKey(counterName);

                if (mappedToSnmpCounter && _counters.TryGetValue(_counterToOidMapping[counterName],
                     out counterObject))
                {
                    counterObject.CounterData = data;
                }
            }
        }

        protected CounterCollectionBase()
        {

        }
    }
}
