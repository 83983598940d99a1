/*
 * Read-only SNMP scalar for one table row index. Its OID is formed from the base OID and the row
 * number, its value is that number as an Integer32, and any write throws.
 */
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;
using Lextm.SharpSnmpLib;


namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    internal class CacheIndex : ScalarObject
    {
        readonly ISnmpData _data;

        public CacheIndex(string oid, int index) : base(oid + ".{0}", index)
        {
            _data = new Integer32(index);
        }

        public override ISnmpData Data
        {
            get { return _data; }
            set { throw new AccessFailureException(); }
        }
    }
}
