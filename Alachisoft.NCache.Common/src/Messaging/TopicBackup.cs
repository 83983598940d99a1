/*
 * Defines the compact-serialized shapes in which a topic backup and a fetch of topic messages
 * travel. Each type writes and reads its fields in one fixed order. A list is written as its count
 * followed by each item's own Serialize, and Deserialize mirrors this by reading the count,
 * presizing the list and rebuilding that many items. Changing the order on one side and not the
 * other misreads every later field.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Messaging
{
    /// <summary>A topic of a cache as a backup keeps it: its name and its subscriptions.</summary>
    [Serializable]
    public class TopicBackupItem : ICompactSerializable
    {
        public string TopicName { get; set; }

        /// <summary>
        /// Starts empty, so a new item serializes as zero subscriptions.
        /// </summary>
        public List<TopicSubscriptionItem> Subscriptions { get; set; } = new List<TopicSubscriptionItem>();

        public void Serialize(CompactWriter writer)
        {
            writer.Write(TopicName);
            writer.Write(Subscriptions.Count);
            // Items are written inline with no type information, so the reader has to build a
            // TopicSubscriptionItem for each.
            foreach (TopicSubscriptionItem subscription in Subscriptions) subscription.Serialize(writer);
        }

        public void Deserialize(CompactReader reader)
        {
            TopicName = reader.ReadString();
            int count = reader.ReadInt32();
            // Replaces any existing list, with its capacity preset to the count read.
            Subscriptions = new List<TopicSubscriptionItem>(count);
            for (int i = 0; i < count; i++)
            {
                TopicSubscriptionItem subscription = new TopicSubscriptionItem();
                subscription.Deserialize(reader);
                Subscriptions.Add(subscription);
            }
        }
    }

    /// <summary>A subscription of a topic: its name, how messages are shared among its clients (policy) and its kind (type).</summary>
    [Serializable]
    public class TopicSubscriptionItem : ICompactSerializable
    {
        public string SubscriptionName { get; set; }

        public string SubscriptionPolicy { get; set; }

        public string SubscriptionType { get; set; }

        public void Serialize(CompactWriter writer)
        {
            // Three strings in this order; Deserialize reads them back in the same order.
            writer.Write(SubscriptionName);
            writer.Write(SubscriptionPolicy);
            writer.Write(SubscriptionType);
        }

        public void Deserialize(CompactReader reader)
        {
            SubscriptionName = reader.ReadString();
            SubscriptionPolicy = reader.ReadString();
            SubscriptionType = reader.ReadString();
        }
    }

    /// <summary>A message stored in a topic: its id, topic, payload as stored and its times (ticks).</summary>
    [Serializable]
    public class TopicMessageItem : ICompactSerializable
    {
        public string MessageId { get; set; }

        public string TopicName { get; set; }

        public byte[] Payload { get; set; }

        public long CreationTime { get; set; }

        public long ExpirationTime { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(MessageId);
            writer.Write(TopicName);
            // Written as an object rather than a typed array, so Deserialize reads it with
            // ReadObject and casts it back to byte[].
            writer.WriteObject(Payload);
            // The times are kept as raw tick counts; nothing here converts them.
            writer.Write(CreationTime);
            writer.Write(ExpirationTime);
        }

        public void Deserialize(CompactReader reader)
        {
            MessageId = reader.ReadString();
            TopicName = reader.ReadString();
            Payload = (byte[])reader.ReadObject();
            CreationTime = reader.ReadInt64();
            ExpirationTime = reader.ReadInt64();
        }
    }

    /// <summary>The messages asked for that were still in the topic, and how many of them were not.</summary>
    [Serializable]
    public class TopicMessageChunk : ICompactSerializable
    {
        public List<TopicMessageItem> Messages { get; set; } = new List<TopicMessageItem>();

        public int MissedMessages { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Messages.Count);
            foreach (TopicMessageItem message in Messages) message.Serialize(writer);
            // Follows the list, so a reader reaches it only after consuming every message.
            writer.Write(MissedMessages);
        }

        public void Deserialize(CompactReader reader)
        {
            int count = reader.ReadInt32();
            Messages = new List<TopicMessageItem>(count);
            for (int i = 0; i < count; i++)
            {
                TopicMessageItem message = new TopicMessageItem();
                message.Deserialize(reader);
                Messages.Add(message);
            }
            // Read only after all messages, matching where Serialize wrote it.
            MissedMessages = reader.ReadInt32();
        }
    }
}
