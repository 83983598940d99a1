using System;
using System.Runtime.Serialization;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Report access failure.
    /// </summary>
    [DataContract]
    public sealed class AccessFailureException : Exception
    {
        /// <summary>
        /// Instantiate an instance.
        /// </summary>
        public AccessFailureException()
        {
        }

        /// <summary>
        /// Instantiate an instance.
        /// </summary>
        /// <param name="message">Message.</param>
        public AccessFailureException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Instantiate an instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="inner">The inner exception.</param>
        public AccessFailureException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Return string representation of the instance.
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // Only the message is returned; stack and inner exception are left out of the text.
            return "AccessFailureException: " + Message;
        }
    }
}
