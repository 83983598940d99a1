using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>
    /// A message published to a topic; it lives until every subscription it was assigned to has
    /// acknowledged it, or until it expires. It travels to the member that owns its id.
    /// </summary>
    public class Message : ICompactSerializable
    {
        public string MessageId { get; set; }

        public object PayLoad { get; set; }

        /// <summary>Ticks of the publish time.</summary>
        public long CreationTime { get; set; }

        /// <summary>Ticks after CreationTime at which an undelivered message is dropped; 0 never.</summary>
        public long ExpirationTime { get; set; }

        public DeliveryOption DeliveryOption { get; set; }

        internal bool IsExpired(long nowTicks)
        {
            return ExpirationTime > 0 && CreationTime + ExpirationTime < nowTicks;
        }

        public void Deserialize(CompactReader reader)
        {
            MessageId = reader.ReadObject() as string;
            PayLoad = reader.ReadObject();
            CreationTime = reader.ReadInt64();
            ExpirationTime = reader.ReadInt64();
            DeliveryOption = (DeliveryOption)reader.ReadByte();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(MessageId);
            writer.WriteObject(PayLoad);
            writer.Write(CreationTime);
            writer.Write(ExpirationTime);
            writer.Write((byte)DeliveryOption);
        }
    }
}
