using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Events;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Caching
{
    /// <summary>Tells a client it has something to fetch.</summary>
    public delegate void PollRequestCallback(string clientId, short callbackId, EventTypeInternal eventType);

    /// <summary>
    /// Publish/subscribe: topics, subscriptions, publishing and the delivery of messages to the
    /// clients that poll for them.
    /// </summary>
    public partial class Cache
    {
        /// <summary>Raised for each client a published message was assigned to.</summary>
        public event PollRequestCallback PollRequestCallbackNotif;

        public bool TopicOpertion(TopicOperation operation, OperationContext operationContext)
        {
            return _context.CacheImpl.TopicOperation(operation, operationContext);
        }

        /// <summary>
        /// Publishes a message. The topic comes from the metadata under TopicConstant.TopicTag
        /// (the tag followed by the name), the delivery option from its DeliveryOption entry.
        /// </summary>
        public void PublishMessage(string messageId, object payLoad, long creationTime, long expirationTime, Hashtable metadata, BitSet flagMap, OperationContext operationContext)
        {
            string topic = metadata[TopicConstant.TopicTag] as string;
            if (topic == null)
                throw new ArgumentException("The message names no topic.", nameof(metadata));
            if (topic.StartsWith(TopicConstant.TopicTag, StringComparison.Ordinal))
                topic = topic.Substring(TopicConstant.TopicTag.Length);

            Message message = new Message
            {
                MessageId = messageId,
                PayLoad = payLoad,
                CreationTime = creationTime,
                ExpirationTime = expirationTime,
                DeliveryOption = metadata.ContainsKey(TopicConstant.DeliveryOption)
                    ? (DeliveryOption)Convert.ToByte(metadata[TopicConstant.DeliveryOption])
                    : DeliveryOption.All
            };
            _context.CacheImpl.StoreMessage(topic, message, operationContext);
        }

        void ICacheEventsListener.OnPollNotify(string clientId, short callbackId, EventTypeInternal eventType)
        {
            PollRequestCallback callback = PollRequestCallbackNotif;
            if (callback != null) callback(clientId, callbackId, eventType);
        }

        public MessageResponse GetAssignedMessages(SubscriptionInfo subscriptionInfo, OperationContext operationContext)
        {
            return _context.CacheImpl.GetAssignedMessages(subscriptionInfo, operationContext);
        }

        public void AcknowledgeMessageReceipt(string clientId, IDictionary<string, IList<string>> topicWiseMessageIds, OperationContext operationContext)
        {
            _context.CacheImpl.AcknowledgeMessageReceipt(clientId, topicWiseMessageIds, operationContext);
        }
    }
}
