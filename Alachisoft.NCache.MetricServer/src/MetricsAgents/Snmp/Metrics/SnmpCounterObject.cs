/*
 * SNMP scalar that holds a counter's latest value and type and converts the value when it is read.
 * For the sampleFraction, rawRatio, rawFraction and sampleBase types, Data returns the value as a
 * Counter64. For TIMER, the default, it returns the ISnmpData stored through the constructor or
 * setter. Any other type yields null. CounterType and CounterData are plain fields that the owning
 * collection updates under its lock.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;
using Lextm.SharpSnmpLib;
using System;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    public class SnmpCounterObject : ScalarObject
    {
        private ISnmpData _data;
        private ObjectIdentifier _oid;
        private double _counterData;
        private CounterType _counterType = CounterType.TIMER;

        public SnmpCounterObject(ObjectIdentifier oid, ISnmpData data)
            : base(oid)
        {
            _oid = oid;
            _data = data;
        }

        public override ISnmpData Data
        {
            get { return GetSnmpData(); }
            set { _data = value; }
        }

        /// <summary>
        /// Not thread safe. Must be called within locks of the Metrics agent
        /// </summary>
        public CounterType CounterType
        {
            get { return _counterType; }
            set { _counterType = value; }
        }

        /// <summary>
        /// Not thread safe. Must be called within locks of the Metrics agent
        /// </summary>
        public double CounterData
        {
            get { return _counterData; }
            set { _counterData = value; }
        }

        private ISnmpData GetSnmpData()
        {
            ISnmpData snmpData = null;

            switch (_counterType)
            {
                case CounterType.sampleFraction:
                case CounterType.rawRatio:
                case CounterType.rawFraction:
                case CounterType.sampleBase:

                    try
                    {
                        // Convert.ToUInt64 rounds to nearest, ties to even, and throws for
                        // negative, NaN or too-large values, which are then reported as 0.
                        // Example: 2.5 becomes 2 and -1 becomes 0.
                        snmpData = new Counter64(Convert.ToUInt64(_counterData));
                    }
                    catch(Exception)
                    {
                        snmpData = new Counter64(0);

                    }
                    break;

                case CounterType.TIMER:
                    snmpData = _data;
                    break;
            }

            return snmpData;
        }
    }
}
