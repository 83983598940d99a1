using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// One named value the agent serves.
    /// </summary>
    public abstract class ScalarObject
    {
        protected ScalarObject(ObjectIdentifier id)
        {
            Id = id;
        }

        /// <summary>The name is the format filled with the arguments, such as a column and a row.</summary>
        protected ScalarObject(string format, params object[] args)
            : this(new ObjectIdentifier(string.Format(format, args)))
        {
        }

        public ObjectIdentifier Id { get; }

        public abstract ISnmpData Data { get; set; }

        public Variable Variable
        {
            get { return new Variable(Id, Data); }
        }
    }
}
