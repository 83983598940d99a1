/*
 * Carries one message of a topic, with its context, between members; Serialize writes the topic,
 * the message and the context as objects, and Deserialize reads them back in that order.
 */
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.Operations
{
    /// <summary>A message of a topic sent to the member that owns its id, with the operation's context.</summary>
    public class StoreMessageOperation : ICompactSerializable
    {
        /// <summary>
        /// Leaves every property null until Deserialize fills it.
        /// </summary>
        public StoreMessageOperation()
        {
        }

        public StoreMessageOperation(string topic, Message message, OperationContext context)
        {
            Topic = topic;
            Message = message;
            Context = context;
        }

        public string Topic { get; private set; }

        public Message Message { get; private set; }

        public OperationContext Context { get; private set; }

        public void Deserialize(CompactReader reader)
        {
            Topic = reader.ReadObject() as string;
            // If the object read is not a Message, the as cast leaves Message null rather than
            // throwing.
            Message = reader.ReadObject() as Message;
            Context = reader.ReadObject() as OperationContext;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Topic);
            writer.WriteObject(Message);
            writer.WriteObject(Context);
        }
    }
}
