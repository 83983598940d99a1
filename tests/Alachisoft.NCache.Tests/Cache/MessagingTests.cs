/*
 * Each test starts its own named cache with LocalCacheFixture.Start and stops it in finally, so no
 * topic or message carries over to another test. The private helpers follow a client's steps.
 * Subscribe and Publish both send a Create topic operation first, so either can run first. Publish
 * tags a message with its topic and a random id, and Poll returns what is still assigned to one
 * client, grouped by topic. The tests show that messages stay assigned until
 * AcknowledgeMessageReceipt, so polling twice returns the same message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cache
{
    /// <summary>
    /// Topics, subscriptions and delivery, called the way the RESP pub/sub hub calls them.
    /// </summary>
    public class MessagingTests
    {
        /// <summary>
        /// SubscriptionId is built from topic and client id, for example "news|c2". Passing
        /// RemoveSubscription with the same topic and client rebuilds the same info, and that is
        /// how the pattern test unsubscribes.
        /// </summary>
        private static void Subscribe(Caching.Cache cache, string topic, string clientId, SubscriptionType type = SubscriptionType.Topic,
            TopicOperationType operation = TopicOperationType.AddSubscription)
        {
            // Creating the topic first lets a subscription come before any publish. A pattern such
            // as "news.*" is created as a topic by this same call.
            cache.TopicOpertion(new TopicOperation(topic, TopicOperationType.Create), Context());
            SubscriptionInfo info = new SubscriptionInfo
            {
                ClientId = clientId,
                SubscriptionId = topic + "|" + clientId,
                Type = type,
                SubPolicyType = SubscriptionPolicyType.DurableSharedSubscription
            };
            cache.TopicOpertion(new SubscriptionOperation(topic, operation, info, false), Context());
        }

        private static string Publish(Caching.Cache cache, string topic, string text, long expirationTicks = 0)
        {
            cache.TopicOpertion(new TopicOperation(topic, TopicOperationType.Create), Context());
            // The topic tag property holds the tag followed by the topic name, for example the tag
            // plus "news".
            Hashtable properties = new Hashtable { { TopicConstant.TopicTag, TopicConstant.TopicTag + topic }, { "DeliveryOption", "0" } };
            string id = Guid.NewGuid().ToString("N");
            object body = UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(text), null);
            // expirationTicks stays 0 in every test except the expiry test, which passes the ticks
            // of one millisecond.
            cache.PublishMessage(id, body, DateTime.Now.Ticks, expirationTicks, properties, new BitSet(), Context());
            return id;
        }

        private static Dictionary<string, List<Message>> Poll(Caching.Cache cache, string clientId)
        {
            MessageResponse response = cache.GetAssignedMessages(new SubscriptionInfo { ClientId = clientId }, Context());
            // Each topic's messages become a list of Message. A client with nothing assigned gets
            // an empty dictionary, which Assert.Empty checks.
            return response.AssignedMessages.ToDictionary(e => e.Key, e => e.Value.Cast<Message>().ToList());
        }

        private static string Text(Message message)
        {
            return Encoding.UTF8.GetString(((UserBinaryObject)message.PayLoad).GetFullObject());
        }

        [Fact]
        public void APublishedMessageReachesItsSubscriberUntilAcknowledged()
        {
            Caching.Cache cache = Start("pubsubCache");
            try
            {
                List<string> polls = new List<string>();
                // Each poll notification is recorded as client:event, so one publish to one
                // subscriber must add exactly one entry, c1:NotificationChannel.
                cache.PollRequestCallbackNotif += (clientId, callbackId, eventType) => polls.Add(clientId + ":" + eventType);
                Subscribe(cache, "news", "c1");
                string id = Publish(cache, "news", "hello");
                Assert.Equal(new[] { "c1:NotificationChannel" }, polls);

                Message message = Assert.Single(Poll(cache, "c1")["news"]);
                Assert.Equal(id, message.MessageId);
                Assert.Equal("hello", Text(message));
                // Polling again without acknowledging returns the same message id, so Poll does
                // not consume messages.
                Assert.Equal(id, Poll(cache, "c1")["news"].Single().MessageId);

                // Acknowledgement takes topic to message ids. After it, c1 has nothing assigned in
                // any topic.
                cache.AcknowledgeMessageReceipt("c1", new Dictionary<string, IList<string>> { { "news", new List<string> { id } } }, Context());
                Assert.Empty(Poll(cache, "c1"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void PatternSubscriptionsGetMatchingTopicsOnlyAndUnsubscribingStopsDelivery()
        {
            Caching.Cache cache = Start("patternCache");
            try
            {
                // c1 subscribes by pattern and c2 by exact name. "weather" matches neither, so
                // c1's poll holds only the news.sport topic.
                Subscribe(cache, "news.*", "c1", SubscriptionType.Pattern);
                Subscribe(cache, "news.sport", "c2");
                Publish(cache, "news.sport", "goal");
                Publish(cache, "weather", "rain");

                Assert.Equal(new[] { "goal" }, Poll(cache, "c1")["news.sport"].Select(Text));
                Assert.Single(Poll(cache, "c1"));
                Assert.Equal(new[] { "goal" }, Poll(cache, "c2")["news.sport"].Select(Text));

                // Removing c2's subscription also takes away "goal", which was already assigned
                // but not acknowledged, and a later publish does not reach c2.
                Subscribe(cache, "news.sport", "c2", operation: TopicOperationType.RemoveSubscription);
                Assert.Empty(Poll(cache, "c2"));
                Publish(cache, "news.sport", "again");
                Assert.Empty(Poll(cache, "c2"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void AnExpiredMessageIsNotDelivered()
        {
            Caching.Cache cache = Start("expiryCache");
            try
            {
                Subscribe(cache, "t", "c1");
                // The message expires after one millisecond, and the 20 ms sleep lets that pass
                // before the poll.
                Publish(cache, "t", "late", TimeSpan.FromMilliseconds(1).Ticks);
                System.Threading.Thread.Sleep(20);
                Assert.Empty(Poll(cache, "c1"));
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}
