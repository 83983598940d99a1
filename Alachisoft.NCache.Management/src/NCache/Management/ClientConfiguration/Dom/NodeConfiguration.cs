/*
 * Holds a client node's connection settings, bound to attributes of the file's ncache-server
 * section, and sends them in compact form as five integers.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.ClientConfiguration.Dom
{
    /// <summary>How a client node connects to the servers; timeouts and intervals in seconds.</summary>
    [Serializable]
    public class NodeConfiguration : ICompactSerializable
    {
        [ConfigurationAttribute("port")]
        public int ServerPort { get; set; }

        [ConfigurationAttribute("connection-timeout")]
        public int ConnectionTimeout { get; set; }

        [ConfigurationAttribute("connection-retries")]
        public int ConnectionRetries { get; set; }

        [ConfigurationAttribute("retry-interval")]
        public int RetryInterval { get; set; }

        [ConfigurationAttribute("client-request-timeout")]
        public int RequestTimeout { get; set; }

        /// <summary>
        /// Writes the five values in a fixed order, and Deserialize reads them back in that same
        /// order. A new setting must be added at the same place in both methods.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.Write(ServerPort);
            writer.Write(ConnectionTimeout);
            writer.Write(ConnectionRetries);
            writer.Write(RetryInterval);
            writer.Write(RequestTimeout);
        }

        public void Deserialize(CompactReader reader)
        {
            ServerPort = reader.ReadInt32();
            ConnectionTimeout = reader.ReadInt32();
            ConnectionRetries = reader.ReadInt32();
            RetryInterval = reader.ReadInt32();
            RequestTimeout = reader.ReadInt32();
        }
    }
}
