/*
 * Reports one topic's name with counts of the messages it holds, its subscribers and its
 * publishers, and can be copied and compact-serialized.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// A pub/sub topic on one server: the messages it holds and who publishes and subscribes.
    /// </summary>
    [Serializable]
    public class TopicStats : ICloneable, ICompactSerializable
    {
        public string TopicName { get; set; }
        public long CurrentMessageCount { get; set; }
        public long SubscriberCount { get; set; }
        public long PublisherCount { get; set; }

        public object Clone()
        {
            // The copy is shallow, which is enough here because the fields are a string and longs.
            // Changing the copy leaves the original untouched.
            return MemberwiseClone();
        }

        public void Serialize(CompactWriter writer)
        {
            // Deserialize must read back this order: the name string, then three 64-bit counts.
            writer.Write(TopicName);
            writer.Write(CurrentMessageCount);
            writer.Write(SubscriberCount);
            writer.Write(PublisherCount);
        }

        public void Deserialize(CompactReader reader)
        {
            TopicName = reader.ReadString();
            CurrentMessageCount = reader.ReadInt64();
            SubscriberCount = reader.ReadInt64();
            PublisherCount = reader.ReadInt64();
        }
    }
}
