/*
 * Identifies one message by its topic and id. Serialize writes both through the compact writer as
 * objects, Topic first. Deserialize must read them back in that same order.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>Names a message: its topic and its id.</summary>
    public class MessageInfo : ICompactSerializable
    {
        public string Topic { get; set; }

        public string MessageId { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Topic);
            writer.WriteObject(MessageId);
        }

        public void Deserialize(CompactReader reader)
        {
            Topic = reader.ReadObject() as string;
            MessageId = reader.ReadObject() as string;
        }
    }
}
