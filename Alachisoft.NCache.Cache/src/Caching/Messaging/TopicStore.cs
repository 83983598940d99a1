/*
 * Keeps this node's topics, the subscriptions on each, and which client holds which message until
 * it acknowledges it, all guarded by one lock. AddSubscription, RemoveSubscription and
 * StoreMessage throw for a topic not yet created, so CreateTopic must come first. StoreMessage
 * picks one client from each matching subscription in turn and records the assignment. The read,
 * acknowledge, assign and remove methods then work on those assignments, and every release goes
 * through Release so the per-client maps and the per-message pending counts stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Messaging;

namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>
    /// Topics, their subscriptions and the messages handed to each client on this node. A message
    /// stays assigned to a client until the client acknowledges it or it expires.
    /// </summary>
    internal class TopicStore
    {
        /// <summary>
        /// One subscription id on one topic, shared by its clients. Clients keeps join order, and
        /// NextClient counts the picks made so far, which chooses the next client in turn.
        /// </summary>
        private class Subscription
        {
            public SubscriptionType Type;
            public string Name;
            public readonly List<string> Clients = new List<string>();
            public int NextClient;
        }

        /// <summary>
        /// One client's hold on one message. Subscription is the object the message came through,
        /// compared by reference when the client leaves that subscription.
        /// </summary>
        private class Assignment
        {
            public string Topic;
            public Message Message;
            public Subscription Subscription;
        }

        /// <summary>
        /// Guards all three maps; the private helpers take no lock and rely on the public caller
        /// already holding it.
        /// </summary>
        private readonly object _sync = new object();
        // topic name -> subscriptions on it, keyed by type and subscription id
        private readonly Dictionary<string, Dictionary<string, Subscription>> _topics = new Dictionary<string, Dictionary<string, Subscription>>(StringComparer.Ordinal);
        // client id -> message id -> assignment, in assignment order
        private readonly Dictionary<string, Dictionary<string, Assignment>> _assigned = new Dictionary<string, Dictionary<string, Assignment>>(StringComparer.Ordinal);
        // message id -> number of clients that still have to acknowledge it
        private readonly Dictionary<string, int> _pending = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Returns false for an existing topic, leaving its subscriptions untouched.
        /// </summary>
        public bool CreateTopic(string topic)
        {
            lock (_sync)
            {
                if (_topics.ContainsKey(topic)) return false;
                _topics[topic] = new Dictionary<string, Subscription>(StringComparer.Ordinal);
                return true;
            }
        }

        /// <summary>
        /// Adds the client to the subscription keyed by type and id, creating the subscription for
        /// its first client. Returns false for a client already in it.
        /// </summary>
        public bool AddSubscription(string topic, SubscriptionInfo info)
        {
            lock (_sync)
            {
                Dictionary<string, Subscription> subscriptions = GetTopic(topic);
                // Type is part of the key, so a Topic and a Pattern subscription with the same id
                // are separate, e.g. "Topic:s1" and "Pattern:s1".
                string id = SubscriptionKey(info);
                Subscription subscription;
                if (!subscriptions.TryGetValue(id, out subscription))
                {
                    subscription = new Subscription { Type = info.Type, Name = topic };
                    subscriptions[id] = subscription;
                }
                if (subscription.Clients.Contains(info.ClientId)) return false;
                subscription.Clients.Add(info.ClientId);
                return true;
            }
        }

        /// <summary>
        /// Takes the client out of the subscription, drops the subscription once no client is left,
        /// and releases what the client had not yet acknowledged through it.
        /// </summary>
        public bool RemoveSubscription(string topic, SubscriptionInfo info)
        {
            lock (_sync)
            {
                Dictionary<string, Subscription> subscriptions = GetTopic(topic);
                string id = SubscriptionKey(info);
                Subscription subscription;
                // False when the subscription is unknown or the client is not in it; nothing else
                // changes then.
                if (!subscriptions.TryGetValue(id, out subscription) || !subscription.Clients.Remove(info.ClientId))
                    return false;
                // Other clients keep the subscription and their own holds; only the leaving
                // client's holds through it are released below.
                if (subscription.Clients.Count == 0)
                    subscriptions.Remove(id);

                Dictionary<string, Assignment> assigned;
                if (_assigned.TryGetValue(info.ClientId, out assigned))
                {
                    // Ids are gathered first because Release changes the dictionary being
                    // enumerated, which would make the foreach throw.
                    List<string> released = new List<string>();
                    foreach (KeyValuePair<string, Assignment> entry in assigned)
                        if (entry.Value.Subscription == subscription) released.Add(entry.Key);
                    foreach (string messageId in released)
                        Release(info.ClientId, assigned, messageId);
                }
                return true;
            }
        }

        /// <summary>
        /// Assigns the message to one client of each subscription that matches the topic (of the
        /// first one only for DeliveryOption.Any). A client reached through several subscriptions
        /// gets the message once. Returns the clients it was assigned to; none means it was dropped.
        /// </summary>
        public IList<string> StoreMessage(string topic, Message message, DeliveryOption deliveryOption)
        {
            lock (_sync)
            {
                // Called only to throw for a topic that was not created; matching then scans every
                // stored topic.
                GetTopic(topic);
                List<string> clients = new List<string>();
                foreach (Subscription subscription in MatchingSubscriptions(topic))
                {
                    // A subscription with no clients is skipped. For DeliveryOption.Any the loop
                    // stops after the first subscription that has clients, even when the picked
                    // client already held the message.
                    if (subscription.Clients.Count == 0) continue;
                    // Round robin over join order: with clients [A, B] and NextClient at 0,
                    // successive messages go to A, then B, then A.
                    string clientId = subscription.Clients[subscription.NextClient++ % subscription.Clients.Count];

                    Dictionary<string, Assignment> assigned;
                    if (!_assigned.TryGetValue(clientId, out assigned))
                        _assigned[clientId] = assigned = new Dictionary<string, Assignment>(StringComparer.Ordinal);
                    // A client already holding this id, e.g. through another matching
                    // subscription, is neither reassigned nor counted again.
                    if (!assigned.ContainsKey(message.MessageId))
                    {
                        assigned[message.MessageId] = new Assignment { Topic = topic, Message = message, Subscription = subscription };
                        clients.Add(clientId);
                    }
                    if (deliveryOption == DeliveryOption.Any) break;
                }
                // The pending count is the number of clients that got the message. With none,
                // nothing is recorded and the caller gets an empty list.
                if (clients.Count > 0)
                    _pending[message.MessageId] = clients.Count;
                return clients;
            }
        }

        /// <summary>
        /// The client's unacknowledged messages by topic; expired ones are dropped instead.
        /// </summary>
        public MessageResponse GetAssignedMessages(string clientId)
        {
            MessageResponse response = new MessageResponse { AssignedMessages = new Dictionary<string, IList<object>>(StringComparer.Ordinal) };
            lock (_sync)
            {
                Dictionary<string, Assignment> assigned;
                if (!_assigned.TryGetValue(clientId, out assigned))
                    return response;

                // Compared with CreationTime + ExpirationTime in local ticks: a message created at
                // tick 1000 with expiry 500 is dropped once now passes 1500.
                long now = DateTime.Now.Ticks;
                List<string> expired = new List<string>();
                foreach (KeyValuePair<string, Assignment> entry in assigned)
                {
                    if (entry.Value.Message.IsExpired(now))
                    {
                        expired.Add(entry.Key);
                        continue;
                    }
                    IList<object> messages;
                    if (!response.AssignedMessages.TryGetValue(entry.Value.Topic, out messages))
                        response.AssignedMessages[entry.Value.Topic] = messages = new List<object>();
                    messages.Add(entry.Value.Message);
                }
                // Released after the loop rather than inside it, since Release removes entries
                // from the dictionary being enumerated and may drop the client's map.
                foreach (string messageId in expired)
                    Release(clientId, assigned, messageId);
            }
            return response;
        }

        /// <summary>
        /// Releases each listed id the client holds, but only when it was assigned under the topic
        /// it is listed with. Unknown clients, unknown ids and mismatched topics are ignored.
        /// </summary>
        public void Acknowledge(string clientId, IDictionary<string, IList<string>> topicWiseMessageIds)
        {
            lock (_sync)
            {
                Dictionary<string, Assignment> assigned;
                if (!_assigned.TryGetValue(clientId, out assigned))
                    return;
                foreach (KeyValuePair<string, IList<string>> topic in topicWiseMessageIds)
                {
                    foreach (string messageId in topic.Value)
                    {
                        Assignment assignment;
                        if (assigned.TryGetValue(messageId, out assignment) && assignment.Topic == topic.Key)
                            Release(clientId, assigned, messageId);
                    }
                }
            }
        }

        /// <summary>
        /// Hands a message some client holds to the subscription's client too, or, with
        /// <paramref name="revoke"/>, takes it back from that client; false when nothing changed.
        /// </summary>
        public bool Assign(string topic, string messageId, SubscriptionInfo info, bool revoke)
        {
            lock (_sync)
            {
                Dictionary<string, Assignment> assigned;
                _assigned.TryGetValue(info.ClientId, out assigned);
                // Revoke releases only this client's hold and lowers the pending count; other
                // holders keep theirs.
                if (revoke)
                {
                    if (assigned == null || !assigned.ContainsKey(messageId)) return false;
                    Release(info.ClientId, assigned, messageId);
                    return true;
                }
                // The client must not already hold the id, and some client must hold it under this
                // topic. The new hold copies that holder's Message and Subscription references and
                // raises the pending count by one.
                if (assigned != null && assigned.ContainsKey(messageId)) return false;
                Assignment held = FindAssignment(topic, messageId);
                if (held == null) return false;
                if (assigned == null)
                    _assigned[info.ClientId] = assigned = new Dictionary<string, Assignment>(StringComparer.Ordinal);
                assigned[messageId] = new Assignment { Topic = topic, Message = held.Message, Subscription = held.Subscription };
                int pending;
                // TryGetValue leaves pending at 0 when no count is stored, so the new hold starts
                // it at 1.
                _pending.TryGetValue(messageId, out pending);
                _pending[messageId] = pending + 1;
                return true;
            }
        }

        /// <summary>Drops the messages from every client that holds them.</summary>
        public void RemoveMessages(IEnumerable<MessageInfo> messages)
        {
            lock (_sync)
            {
                foreach (MessageInfo message in messages)
                {
                    // Holders are collected before releasing because Release can remove a client's
                    // map from _assigned while _assigned is being enumerated.
                    List<string> holders = new List<string>();
                    foreach (KeyValuePair<string, Dictionary<string, Assignment>> client in _assigned)
                    {
                        Assignment assignment;
                        // A hold of the same id under another topic is left in place.
                        if (client.Value.TryGetValue(message.MessageId, out assignment) && assignment.Topic == message.Topic)
                            holders.Add(client.Key);
                    }
                    foreach (string clientId in holders)
                        Release(clientId, _assigned[clientId], message.MessageId);
                }
            }
        }

        /// <summary>The messages of the topic some client still has to acknowledge.</summary>
        public long MessageCount(string topic)
        {
            lock (_sync)
            {
                // Distinct ids, so a message held by three clients counts once.
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (Dictionary<string, Assignment> assigned in _assigned.Values)
                    foreach (KeyValuePair<string, Assignment> entry in assigned)
                        if (entry.Value.Topic == topic) ids.Add(entry.Key);
                return ids.Count;
            }
        }

        /// <summary>The topics with their subscriptions (id and type; the store keeps no policy), for a backup.</summary>
        public List<TopicBackupItem> GetTopicsForBackup()
        {
            lock (_sync)
            {
                List<TopicBackupItem> topics = new List<TopicBackupItem>();
                foreach (KeyValuePair<string, Dictionary<string, Subscription>> topic in _topics)
                {
                    TopicBackupItem item = new TopicBackupItem { TopicName = topic.Key };
                    // The key is "Type:SubscriptionId". Cutting at the first colon returns the
                    // whole id even if it contains colons, since the type name has none.
                    foreach (KeyValuePair<string, Subscription> subscription in topic.Value)
                        item.Subscriptions.Add(new TopicSubscriptionItem { SubscriptionName = subscription.Key.Substring(subscription.Key.IndexOf(':') + 1), SubscriptionType = subscription.Value.Type.ToString() });
                    topics.Add(item);
                }
                return topics;
            }
        }

        /// <summary>The ids of the topic's messages some client still has to acknowledge.</summary>
        public string[] GetMessageIds(string topic)
        {
            lock (_sync)
            {
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (Dictionary<string, Assignment> assigned in _assigned.Values)
                    foreach (KeyValuePair<string, Assignment> entry in assigned)
                        if (entry.Value.Topic == topic) ids.Add(entry.Key);
                return new List<string>(ids).ToArray();
            }
        }

        /// <summary>The topic's messages of these ids, each with its payload as stored; those no longer there are counted as missed.</summary>
        public TopicMessageChunk GetMessages(string topic, string[] messageIds)
        {
            lock (_sync)
            {
                TopicMessageChunk chunk = new TopicMessageChunk();
                foreach (string messageId in messageIds)
                {
                    Assignment assignment = FindAssignment(topic, messageId);
                    // An id that no client holds under this topic only raises MissedMessages.
                    if (assignment == null)
                    {
                        chunk.MissedMessages++;
                        continue;
                    }
                    // A UserBinaryObject payload is sent as its GetFullObject result; any other
                    // payload that is not a byte array becomes null.
                    object payload = assignment.Message.PayLoad;
                    chunk.Messages.Add(new TopicMessageItem
                    {
                        MessageId = messageId,
                        TopicName = topic,
                        Payload = payload is UserBinaryObject binary ? binary.GetFullObject() : payload as byte[],
                        CreationTime = assignment.Message.CreationTime,
                        ExpirationTime = assignment.Message.ExpirationTime
                    });
                }
                return chunk;
            }
        }

        /// <summary>
        /// Returns the first hold of the id under the topic found in enumeration order, or null.
        /// Callers use the Message and Subscription it carries.
        /// </summary>
        private Assignment FindAssignment(string topic, string messageId)
        {
            foreach (Dictionary<string, Assignment> assigned in _assigned.Values)
            {
                Assignment assignment;
                if (assigned.TryGetValue(messageId, out assignment) && assignment.Topic == topic)
                    return assignment;
            }
            return null;
        }

        /// <summary>
        /// Drops one client's hold and removes the client's map once it is empty. Then lowers the
        /// message's pending count, removing it at one or below; a missing count stays missing.
        /// </summary>
        private void Release(string clientId, Dictionary<string, Assignment> assigned, string messageId)
        {
            assigned.Remove(messageId);
            if (assigned.Count == 0)
                _assigned.Remove(clientId);

            int pending;
            if (_pending.TryGetValue(messageId, out pending))
            {
                if (pending <= 1) _pending.Remove(messageId);
                else _pending[messageId] = pending - 1;
            }
        }

        /// <summary>
        /// Lazily yields Topic subscriptions whose stored name equals the published topic, and
        /// Pattern subscriptions whose stored name, read as a glob, matches it. Callers must hold
        /// the lock while enumerating.
        /// </summary>
        private IEnumerable<Subscription> MatchingSubscriptions(string topic)
        {
            foreach (KeyValuePair<string, Dictionary<string, Subscription>> entry in _topics)
            {
                foreach (Subscription subscription in entry.Value.Values)
                {
                    if (subscription.Type == SubscriptionType.Topic ? entry.Key == topic : IsMatch(entry.Key, topic))
                        yield return subscription;
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for an unknown topic, which makes creating the topic a
        /// precondition for the callers.
        /// </summary>
        private Dictionary<string, Subscription> GetTopic(string topic)
        {
            Dictionary<string, Subscription> subscriptions;
            if (!_topics.TryGetValue(topic, out subscriptions))
                throw new InvalidOperationException("Topic '" + topic + "' does not exist.");
            return subscriptions;
        }

        private static string SubscriptionKey(SubscriptionInfo info)
        {
            // The enum name, not its number, is used: Pattern with id s1 gives "Pattern:s1".
            return info.Type + ":" + info.SubscriptionId;
        }

        /// <summary>
        /// Glob match: * any run, ? any one character, [..] a class ([^..] or [!..] negated), \ escapes.
        /// </summary>
        internal static bool IsMatch(string pattern, string topic)
        {
            // Translates the glob into an anchored regex that must match the whole topic. For
            // example, "news.*" becomes ^news\..*$, which matches "news.sports" but not "xnews.a".
            StringBuilder regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '*') regex.Append(".*");
                else if (c == '?') regex.Append('.');
                else if (c == '\\' && i + 1 < pattern.Length) regex.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
                {
                    int end = pattern.IndexOf(']', i + 1);
                    string set = pattern.Substring(i + 1, end - i - 1);
                    bool negate = set[0] == '^' || set[0] == '!';
                    // Backslashes and [ inside the class are escaped so they stay literal, while
                    // ranges such as a-z pass through. For example, "a?[!xy]" becomes ^a.[^xy]$.
                    regex.Append(negate ? "[^" : "[").Append(set.Substring(negate ? 1 : 0).Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                    i = end;
                }
                else regex.Append(Regex.Escape(c.ToString()));
            }
            // Singleline lets . and .* also match newlines in the topic.
            return Regex.IsMatch(topic, regex.Append('$').ToString(), RegexOptions.Singleline);
        }
    }
}
