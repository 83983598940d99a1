using System.Collections.Generic;
using Alachisoft.NCache.Caching.Events;
using Alachisoft.NCache.Caching.Messaging;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// Topics and messages. A layer that keeps its items itself keeps its topics in its own
    /// store; layers that spread messages over nodes override these.
    /// </summary>
    public abstract partial class CacheBase
    {
        private TopicStore _topicStore;

        private TopicStore Topics
        {
            get
            {
                if (_topicStore == null)
                    System.Threading.Interlocked.CompareExchange(ref _topicStore, new TopicStore(), null);
                return _topicStore;
            }
        }

        /// <summary>
        /// Creates a topic, or adds or removes a subscription on one; false when there was nothing
        /// to do (the topic or subscription was already there, or was not).
        /// </summary>
        public virtual bool TopicOperation(TopicOperation operation, OperationContext context)
        {
            switch (operation.TopicOperationType)
            {
                case TopicOperationType.Create:
                    return Topics.CreateTopic(operation.Topic);
                case TopicOperationType.AddSubscription:
                    return Topics.AddSubscription(operation.Topic, ((SubscriptionOperation)operation).SubscriptionInfo);
                case TopicOperationType.RemoveSubscription:
                    return Topics.RemoveSubscription(operation.Topic, ((SubscriptionOperation)operation).SubscriptionInfo);
            }
            return false;
        }

        /// <summary>
        /// Assigns the message to the subscriptions of the topic and asks each client it went to
        /// to poll; false when none took it.
        /// </summary>
        public virtual bool StoreMessage(string topic, Message message, OperationContext context)
        {
            IList<string> clients = Topics.StoreMessage(topic, message, message.DeliveryOption);
            foreach (string clientId in clients)
            {
                if (Listener != null)
                    Listener.OnPollNotify(clientId, -1, EventTypeInternal.NotificationChannel);
            }
            return clients.Count > 0;
        }

        public virtual MessageResponse GetAssignedMessages(SubscriptionInfo subscriptionInfo, OperationContext context)
        {
            return Topics.GetAssignedMessages(subscriptionInfo.ClientId);
        }

        public virtual void AcknowledgeMessageReceipt(string clientID, IDictionary<string, IList<string>> topicWiseMessageIds, OperationContext operationContext)
        {
            Topics.Acknowledge(clientID, topicWiseMessageIds);
        }
    }
}
