/*
 * Carries a client's message receipts between members: the constructor or Deserialize fills the
 * three properties, and Serialize writes them as objects in the order client id, topic table,
 * context, which Deserialize reads back in that same order.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.Operations
{
    /// <summary>A client's receipts of messages, by topic, sent to the member that owns the messages.</summary>
    public class AcknowledgeMessageOperation : ICompactSerializable
    {
        /// <summary>
        /// Leaves every property null until Deserialize fills it.
        /// </summary>
        public AcknowledgeMessageOperation()
        {
        }

        public AcknowledgeMessageOperation(string clientId, HashVector<string, IList<string>> topicWiseMessageIds, OperationContext operationContext)
        {
            ClientId = clientId;
            TopicWiseMessageIds = topicWiseMessageIds;
            OperationContext = operationContext;
        }

        public string ClientId { get; private set; }

        public IDictionary<string, IList<string>> TopicWiseMessageIds { get; private set; }

        public OperationContext OperationContext { get; private set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(ClientId);
            // The whole table goes out as one object; on reading, anything that is not an
            // IDictionary<string, IList<string>> becomes null through the as cast.
            writer.WriteObject(TopicWiseMessageIds);
            writer.WriteObject(OperationContext);
        }

        public void Deserialize(CompactReader reader)
        {
            ClientId = reader.ReadObject() as string;
            TopicWiseMessageIds = reader.ReadObject() as IDictionary<string, IList<string>>;
            OperationContext = reader.ReadObject() as OperationContext;
        }
    }
}
