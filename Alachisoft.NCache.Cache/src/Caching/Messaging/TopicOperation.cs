/*
 * Records a topic and the kind of change made to it, set once in the constructor.
 * SubscriptionOperation extends it with the SubscriptionInfo of the client whose subscription is
 * added or removed.
 */
namespace Alachisoft.NCache.Caching.Messaging
{
    public class TopicOperation
    {
        public TopicOperation(string topic, TopicOperationType type)
        {
            Topic = topic;
            TopicOperationType = type;
        }

        public string Topic { get; private set; }

        public TopicOperationType TopicOperationType { get; private set; }
    }

    public class SubscriptionOperation : TopicOperation
    {
        /// <param name="isDispose">True when the subscription is dropped because its owner is going away.</param>
        public SubscriptionOperation(string topic, TopicOperationType type, SubscriptionInfo subscriptionInfo, bool isDispose)
            : base(topic, type)
        {
            SubscriptionInfo = subscriptionInfo;
        }

        public SubscriptionInfo SubscriptionInfo { get; private set; }
    }
}
