/*
 * Carries a batch of one topic's messages, with their context, between members. Serialize writes
 * the topic, the messages and the context as objects, and Deserialize reads them in the same
 * order; each read goes through an as cast, which leaves null when the type does not match.
 */
using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.Operations
{
    /// <summary>
    /// Messages of a topic sent to the node that owns their keys, with the operation's context.
    /// </summary>
    public class StoreMessageBulkOperation : ICompactSerializable
    {
        public StoreMessageBulkOperation()
        {
        }

        /// <summary>
        /// The dictionary is stored by reference, so changes the caller makes to it afterwards are
        /// seen here.
        /// </summary>
        public StoreMessageBulkOperation(string topic, IDictionary messages, OperationContext context)
        {
            Topic = topic;
            Messages = messages;
            Context = context;
        }

        public string Topic { get; private set; }

        /// <summary>The messages by their ids.</summary>
        public IDictionary Messages { get; private set; }

        public OperationContext Context { get; private set; }

        public void Deserialize(CompactReader reader)
        {
            Topic = reader.ReadObject() as string;
            Messages = reader.ReadObject() as IDictionary;
            Context = reader.ReadObject() as OperationContext;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Topic);
            writer.WriteObject(Messages);
            writer.WriteObject(Context);
        }
    }
}
