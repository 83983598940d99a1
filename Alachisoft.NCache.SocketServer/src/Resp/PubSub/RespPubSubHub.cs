/*
 * Bridges RESP pub/sub onto the cache's topic messaging for the whole node. Under _sync, the
 * subscribe and unsubscribe methods keep two maps from channel or pattern to the connections
 * holding it, and they also update each connection's own sets. The first holder of a name
 * subscribes the node's single messaging client to that topic, and the last one to leave removes
 * that subscription. A background thread, started by the first subscription, keeps the client
 * registered while anything is subscribed, pulls assigned messages, drops recent duplicates,
 * pushes frames to connections and acknowledges the ids. Dispose stops that thread, which retires
 * the registration on its way out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Events;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Caching;
using Message = Alachisoft.NCache.Caching.Messaging.Message;

namespace Alachisoft.NCache.SocketServer.Resp.PubSub
{
	using Cache = Alachisoft.NCache.Caching.Cache; // Alachisoft.NCache.Cache is also a namespace
	// Shared pub/sub plumbing over the cache's topic messaging.
	//
	// The node registers one messaging client of its own (one id per RESP port and
	// process), subscribes that client to every channel or pattern any connection
	// holds, and a background poller pulls the messages assigned to it
	// (GetAssignedMessages), fans them out to the subscribed connections and
	// acknowledges them.
	internal sealed class RespPubSubHub : IDisposable
	{
		private const string Module = "RespPubSubHub";

		// With nothing delivered the poller waits this long between polls unless
		// it is woken earlier.
		private const int IdlePollMs = 10000;

		// Pause between polls while messages keep arriving.
		private const int BusyPollMs = 2;

		// Prefix that keeps shard traffic on topics distinct from plain pub/sub.
		internal const string ShardPrefix = "__ncresp_shard__:";

		/// <summary>
		/// When CacheOrNull gives null, publish returns zero, topic subscription is skipped, and
		/// polling does nothing.
		/// </summary>
		private readonly RespCacheGateway _gateway;
		/// <summary>
		/// This id is used as the messaging client id and inside every subscription id.
		/// </summary>
		private readonly string _clientId;
		private readonly string _cacheName;
		private readonly IPAddress _selfIp;
		/// <summary>
		/// It supplies the client count passed on connect and disconnect, and a null or throwing
		/// delegate yields zero (see ClientCount).
		/// </summary>
		private readonly Func<long> _clientCount;
		/// <summary>
		/// This is the cache the client is currently registered with. It is read and written only
		/// by SyncRegistration, which runs on the poller thread.
		/// </summary>
		private Cache _registeredCache;
		/// <summary>
		/// It is created once under _sync and never cleared, and EnsurePoller will not start a
		/// thread after Dispose.
		/// </summary>
		private Thread _poller;

		// How many recently delivered message ids are remembered to drop duplicates.
		private const int RecentMessageCapacity = 4096;

		/// <summary>
		/// The value is 0 while live and 1 after Dispose. Interlocked.Exchange sets it, so a second
		/// Dispose returns at once.
		/// </summary>
		private int _disposed;

		/// <summary>
		/// MessagingContext puts this value into every messaging OperationContext as
		/// ClientLastViewId.
		/// </summary>
		private const long ForcedViewId = -5L;

		internal static string ShardTopic(string channel)
		{
			return ShardPrefix + channel;
		}

		internal static bool IsShardTopic(string topic)
		{
			// The comparison is ordinal, so the prefix must match case-sensitively.
			return topic != null && topic.StartsWith(ShardPrefix, StringComparison.Ordinal);
		}

		internal static string ShardName(string topic)
		{
			// It assumes the prefix is present; every caller either checks IsShardTopic first or
			// built the topic with ShardTopic.
			return topic.Substring(ShardPrefix.Length);
		}

		/// <summary>
		/// Publish, OnPollRequest and Dispose set it to cut the idle wait short. Because it
		/// auto-resets, one Set releases one wait.
		/// </summary>
		private readonly AutoResetEvent _wake = new AutoResetEvent(false);
		/// <summary>
		/// Maps a plain channel or prefixed shard topic to its connections. Empty entries are
		/// removed, so every key has at least one local subscriber.
		/// </summary>
		private readonly Dictionary<string, HashSet<RespConnectionState>> _channels = new Dictionary<string, HashSet<RespConnectionState>>(StringComparer.Ordinal);
		private readonly Dictionary<string, HashSet<RespConnectionState>> _patterns = new Dictionary<string, HashSet<RespConnectionState>>(StringComparer.Ordinal);
		private readonly object _sync = new object();
		/// <summary>
		/// Together with _recentMessageOrder it forms a bounded dedup memory, touched only from the
		/// poller thread through RememberMessage.
		/// </summary>
		private readonly HashSet<string> _recentMessageIds =
			new HashSet<string>(StringComparer.Ordinal);
		private readonly Queue<string> _recentMessageOrder = new Queue<string>();

		// Shard topics are never matched against patterns.
		private static readonly Dictionary<string, HashSet<RespConnectionState>> EmptyPatterns =
			new Dictionary<string, HashSet<RespConnectionState>>();

		public RespPubSubHub(RespCacheGateway gateway, string cacheName, int respPort, IPAddress selfIp,
			Func<long> clientCount)
		{
			_gateway = gateway;
			_cacheName = cacheName;
			_selfIp = selfIp;
			_clientCount = clientCount;
			// For example, cache "demo" on port 6379 in process 1234 gives "resp$demo$6379$1234",
			// and a null cache name uses "cache".
			_clientId = "resp$" + (cacheName ?? "cache") + "$" + respPort.ToString() + "$" + Process.GetCurrentProcess().Id.ToString();
		}

		public int Subscribe(RespConnectionState state, string channel)
		{
			bool firstSubscriber;
			lock (_sync)
			{
				HashSet<RespConnectionState> set;
				if (!_channels.TryGetValue(channel, out set))
				{
					set = new HashSet<RespConnectionState>();
					_channels[channel] = set;
				}

				// The first-subscriber decision is made under the lock. RegisterWithTopic runs
				// after the lock is released, so _sync is not held during cache calls.
				firstSubscriber = set.Count == 0;
				// Idempotent per connection: SUBSCRIBE foo foo leaves one entry.
				set.Add(state);
				state.Channels.Add(channel);
			}

			if (firstSubscriber)
			{
				RegisterWithTopic(channel);
			}

			// After the first call this returns on the unlocked check, because _poller is already
			// set.
			EnsurePoller();
			// The command layer ignores this value and recounts per family.
			return state.SubscriptionCount;
		}

		public int Unsubscribe(RespConnectionState state, string channel)
		{
			bool lastSubscriber = false;
			lock (_sync)
			{
				HashSet<RespConnectionState> set;
				// The topic is released only if this connection held it and was the last holder;
				// an unknown channel leaves the map unchanged.
				if (_channels.TryGetValue(channel, out set) && set.Remove(state) && set.Count == 0)
				{
					_channels.Remove(channel);
					lastSubscriber = true;
				}
				state.Channels.Remove(channel);
			}

			if (lastSubscriber)
			{
				UnregisterFromTopic(channel);
			}

			return state.SubscriptionCount;
		}

		public int PSubscribe(RespConnectionState state, string pattern)
		{
			bool firstSubscriber;
			lock (_sync)
			{
				HashSet<RespConnectionState> set;
				if (!_patterns.TryGetValue(pattern, out set))
				{
					set = new HashSet<RespConnectionState>();
					_patterns[pattern] = set;
				}

				firstSubscriber = set.Count == 0;
				set.Add(state);
				state.Patterns.Add(pattern);
			}

			if (firstSubscriber)
			{
				// Patterns are subscribed with SubscriptionType.Pattern, while channels use
				// SubscriptionType.Topic.
				RegisterWithTopic(pattern, SubscriptionType.Pattern);
			}

			EnsurePoller();
			return state.SubscriptionCount;
		}

		public int PUnsubscribe(RespConnectionState state, string pattern)
		{
			bool lastSubscriber = false;
			lock (_sync)
			{
				HashSet<RespConnectionState> set;
				if (_patterns.TryGetValue(pattern, out set) && set.Remove(state) && set.Count == 0)
				{
					_patterns.Remove(pattern);
					lastSubscriber = true;
				}
				state.Patterns.Remove(pattern);
			}

			if (lastSubscriber)
			{
				UnregisterFromTopic(pattern, SubscriptionType.Pattern);
			}

			return state.SubscriptionCount;
		}

		// Connection going away: drop it from every channel and pattern and release
		// the topics nobody subscribes to any more.
		public void RemoveConnection(RespConnectionState state)
		{
			if (state == null) {
				return;
			}

			List<string> release = new List<string>();
			List<string> releasePatterns = new List<string>();
			lock (_sync)
			{
				// Each topic that loses its last local subscriber is collected here and
				// unregistered after _sync is released.
				foreach (string channel in new List<string>(state.Channels))
				{
					HashSet<RespConnectionState> set;
					if (_channels.TryGetValue(channel, out set) && set.Remove(state) && set.Count == 0)
					{
						_channels.Remove(channel);
						release.Add(channel);
					}
				}

				foreach (string pattern in new List<string>(state.Patterns))
				{
					HashSet<RespConnectionState> set;
					if (_patterns.TryGetValue(pattern, out set) && set.Remove(state) && set.Count == 0)
					{
						_patterns.Remove(pattern);
						releasePatterns.Add(pattern);
					}
				}

				state.Channels.Clear();
				state.Patterns.Clear();
			}

			// This makes one cache call per released channel, outside the lock.
			foreach (string channel in release)
			{
				UnregisterFromTopic(channel);
			}

			foreach (string pattern in releasePatterns)
			{
				UnregisterFromTopic(pattern, SubscriptionType.Pattern);
			}
		}

		// Returns how many local subscribers were counted at publish time.
		public long Publish(string channel, byte[] payload)
		{
			Cache cache = _gateway.CacheOrNull;
			if (cache == null)
			{
				return 0;
			}

			// The topic is created on every publish, and failures such as an existing topic are
			// only logged.
			EnsureTopic(cache, channel);
			Hashtable properties = new Hashtable
			{
				{ "CHA$#+%*$>", "CHA$#+%*$>" + channel }
			};
			properties.Add("DeliveryOption", 0.ToString());
			properties.Add("NotifyFailure", "False");

			long creationTime = DateTime.Now.Ticks;
			string messageId = Guid.NewGuid().ToString("N");
			object body = RespCacheGateway.ToUserBinaryObject(cache, payload ?? new byte[0]);
			// The message expires after 30 seconds, passed as 300,000,000 ticks.
			TimeSpan expiration = new TimeSpan(0, 0, 30);
			cache.PublishMessage(messageId, body, creationTime, expiration.Ticks, properties, new BitSet(), MessagingContext());
			// Wakes the local poller so a subscriber on this node need not wait out IdlePollMs.
			_wake.Set();
			// The count uses local maps only. A connection subscribed both directly and through a
			// matching pattern counts twice; for example, SUBSCRIBE news plus PSUBSCRIBE n* gives
			// 2, matching the two pushes Deliver makes.
			lock (_sync)
			{
				int n = 0;
				HashSet<RespConnectionState> direct;
				if (_channels.TryGetValue(channel, out direct))
				{
					n += direct.Count;
				}

				// Shard topics never count pattern subscribers.
				if (IsShardTopic(channel))
				{
					return n;
				}

				foreach (KeyValuePair<string, HashSet<RespConnectionState>> pattern in _patterns)
				{
					if (RespGlob.IsMatch(pattern.Key, channel))
					{
						n += pattern.Value.Count;
					}
				}

				return n;
			}
		}

		public List<string> ActiveChannels(string pattern)
		{
			return ActiveChannels(pattern, sharded: false);
		}

		/// <summary>
		/// Lists names that have at least one local subscriber, keeping only the requested family.
		/// Shard names are returned without the prefix, and the glob is applied to the bare name.
		/// </summary>
		public List<string> ActiveChannels(string pattern, bool sharded)
		{
			lock (_sync)
			{
				List<string> result = new List<string>();
				foreach (KeyValuePair<string, HashSet<RespConnectionState>> entry in _channels)
				{
					if (IsShardTopic(entry.Key) != sharded)
					{
						continue;
					}

					string name = sharded ? ShardName(entry.Key) : entry.Key;
					if (pattern == null || RespGlob.IsMatch(pattern, name))
					{
						result.Add(name);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Only direct subscribers are counted; pattern matches are not included.
		/// </summary>
		public int SubscriberCount(string channel)
		{
			lock (_sync)
			{
				HashSet<RespConnectionState> set;
				return _channels.TryGetValue(channel, out set) ? set.Count : 0;
			}
		}

		public int PatternCount
		{
			get
			{
				lock (_sync)
				{
					return _patterns.Count;
				}
			}
		}

		// Creates the topic; a failure (for example "already exists") is only logged.
		private void EnsureTopic(Cache cache, string channel)
		{
			try
			{
				cache.TopicOpertion(new TopicOperation(channel, TopicOperationType.Create), MessagingContext());
			}
			catch (Exception ex)
			{
				RespLog.Detail(Module + ".EnsureTopic", channel + ": " + ex.Message);
			}
		}

		private void RegisterWithTopic(string channel)
		{
			RegisterWithTopic(channel, SubscriptionType.Topic);
		}

		/// <summary>
		/// Creates the topic first so the subscription has a target. A failure is logged as a
		/// warning and leaves the local maps as they are.
		/// </summary>
		private void RegisterWithTopic(string channel, SubscriptionType type)
		{
			// Without an attached cache there is nothing to register with.
			Cache cache = _gateway.CacheOrNull;
			if (cache == null)
			{
				return;
			}

			try
			{
				EnsureTopic(cache, channel);
				SubscriptionOperation operation = new SubscriptionOperation(
					channel,
					TopicOperationType.AddSubscription,
					NewSubscription(channel, type),
					false);
				cache.TopicOpertion(operation, MessagingContext());
				RespLog.Detail(Module + ".Subscribe", "node subscribed to '" + channel + "'");
			}
			catch (Exception ex)
			{
				RespLog.Warn(Module + ".Subscribe", "could not subscribe to '" + channel + "'. " + ex.Message);
			}
		}

		private void UnregisterFromTopic(string channel)
		{
			UnregisterFromTopic(channel, SubscriptionType.Topic);
		}

		/// <summary>
		/// Removal uses the same SubscriptionInfo shape as registration, and failures are only
		/// logged at detail level.
		/// </summary>
		private void UnregisterFromTopic(string channel, SubscriptionType type)
		{
			Cache cache = _gateway.CacheOrNull;
			if (cache == null)
			{
				return;
			}

			try
			{
				SubscriptionOperation operation = new SubscriptionOperation(
					channel,
					TopicOperationType.RemoveSubscription,
					NewSubscription(channel, type),
					false);
				cache.TopicOpertion(operation, MessagingContext());
				RespLog.Detail(Module + ".Unsubscribe", "node unsubscribed from '" + channel + "'");
			}
			catch (Exception ex)
			{
				RespLog.Detail(Module + ".Unsubscribe", channel + ": " + ex.Message);
			}
		}

		private SubscriptionInfo NewSubscription(string channel, SubscriptionType type)
		{
			// For example, SubscriptionId "news|resp$demo$6379$1234" is rebuilt identically for
			// add and remove.
			return new SubscriptionInfo
			{
				ClientId = _clientId,
				SubscriptionId = channel + "|" + _clientId,
				Type = type,
				SubPolicyType = SubscriptionPolicyType.DurableSharedSubscription
			};
		}

		private static OperationContext MessagingContext()
		{
			OperationContext context = RespCacheGateway.NewOperationContext();
			context.Add(OperationContextFieldName.ClientLastViewId, ForcedViewId);
			return context;
		}

		/// <summary>
		/// The re-check under _sync means two racing first subscribers start only one thread.
		/// </summary>
		private void EnsurePoller()
		{
			if (_poller != null || Volatile.Read(ref _disposed) != 0)
			{
				return;
			}

			lock (_sync)
			{
				if (_poller != null)
				{
					return;
				}

				_poller = new Thread(PollLoop)
				{
					IsBackground = true,
					Name = "RespPubSubPoller"
				};
				_poller.Start();
			}

			RespLog.Detail(Module + ".Poller", "started");
		}

		/// <summary>
		/// After a poll that delivered something, the loop polls again in 2 ms. An empty or failed
		/// poll waits up to 10 s, or until _wake is set. Exceptions are logged and the loop
		/// continues.
		/// </summary>
		private void PollLoop()
		{
			while (Volatile.Read(ref _disposed) == 0)
			{
				int delivered = 0;
				try
				{
					delivered = PollOnce();
				}
				catch (Exception ex)
				{
					RespLog.Detail(Module + ".Poll", ex.Message);
				}

				if (delivered > 0)
				{
					Thread.Sleep(BusyPollMs);
				}
				else
				{
					_wake.WaitOne(IdlePollMs);
				}
			}

			// Poller thread retires the registration.
			SyncRegistration(null);
		}

		private int PollOnce()
		{
			bool anySubscribed;
			lock (_sync)
			{
				anySubscribed = _channels.Count > 0 || _patterns.Count > 0;
			}

			// While nobody is subscribed the node stays unregistered and does not poll.
			Cache cache = anySubscribed ? _gateway.CacheOrNull : null;
			// Passing null retires the client once nothing is subscribed or no cache is attached,
			// and a different cache moves the registration.
			SyncRegistration(cache);
			if (cache == null)
			{
				return 0;
			}

			// Only the client id is needed to fetch this client's assigned messages, which come
			// back as topic names mapped to message lists.
			MessageResponse response = cache.GetAssignedMessages(new SubscriptionInfo { ClientId = _clientId }, MessagingContext());
			if (response == null || response.AssignedMessages == null)
			{
				return 0;
			}

			int delivered = 0;
			Dictionary<string, IList<string>> acknowledged = new Dictionary<string, IList<string>>();
			foreach (KeyValuePair<string, IList<object>> entry in response.AssignedMessages)
			{
				string topic = entry.Key;
				// Event topics and null lists are skipped entirely, so they are neither delivered
				// nor acknowledged.
				if (entry.Value == null || TopicConstant.AllEventTopics.Contains(topic))
				{
					continue;
				}

				List<string> ids = new List<string>();
				List<Message> batch = new List<Message>(entry.Value.Count);
				foreach (object item in entry.Value)
				{
					Message message = item as Message;
					if (message != null)
					{
						batch.Add(message);
					}
				}

				// Sorting by creation time before delivery makes push order follow creation order
				// within a topic.
				StableSortByCreation(batch);
				foreach (Message message in batch)
				{
					// Every id is acknowledged, duplicates included, but only first-seen ids are
					// delivered. A message without an id is delivered every time and never
					// acknowledged.
					if (message.MessageId != null)
					{
						ids.Add(message.MessageId);
					}

					if (message.MessageId == null || RememberMessage(message.MessageId))
					{
						byte[] payload = PayloadOf(message);
						// A payload that is not a UserBinaryObject yields null, so that message is
						// skipped but still acknowledged.
						if (payload != null)
						{
							delivered += Deliver(topic, payload);
						}
					}
				}

				if (ids.Count > 0)
				{
					acknowledged[topic] = ids;
				}
			}

			if (acknowledged.Count > 0)
			{
				// An acknowledgement failure is only logged.
				try
				{
					cache.AcknowledgeMessageReceipt(_clientId, acknowledged, MessagingContext());
				}
				catch (Exception ex)
				{
					RespLog.Detail(Module + ".Ack", ex.Message);
				}
			}

			// A nonzero return makes PollLoop choose the short busy pause.
			return delivered;
		}

		// Registers this node's messaging client with the given cache, or retires
		// the registration when the cache is null or changed.
		private void SyncRegistration(Cache cache)
		{
			// An unchanged cache returns here, so steady polling costs one comparison.
			if (cache == _registeredCache)
			{
				return;
			}

			if (_registeredCache != null)
			{
				try
				{
					_registeredCache.PollRequestCallbackNotif -= OnPollRequest;
					_registeredCache.OnClientDisconnected(_clientId, _cacheName, ClientCount());
				}
				catch (Exception ex)
				{
					RespLog.Detail(Module + ".Unregister", ex.Message);
				}
				_registeredCache = null;
			}

			if (cache == null)
			{
				return;
			}

			// If OnClientConnected throws, the handler is detached and _registeredCache stays
			// null, so the next poll tries again.
			cache.PollRequestCallbackNotif += OnPollRequest;
			try
			{
				cache.OnClientConnected(_clientId, _cacheName, NewClientInfo(), ClientCount());
				_registeredCache = cache;
			}
			catch (Exception ex)
			{
				cache.PollRequestCallbackNotif -= OnPollRequest;
				RespLog.Detail(Module + ".Register", ex.Message);
			}
		}

		// A poll request for our own client id wakes the poller at once instead of
		// waiting out the idle interval.
		private void OnPollRequest(string clientId, short callbackId, EventTypeInternal eventType)
		{
			// Only notification-channel polls addressed to this node's own client id wake the
			// poller.
			if ((eventType & EventTypeInternal.NotificationChannel) != 0
				&& string.Equals(clientId, _clientId, StringComparison.Ordinal))
			{
				_wake.Set();
			}
		}

		private ClientInfo NewClientInfo()
		{
			return new ClientInfo
			{
				ClientID = _clientId,
				AppName = "RESP Pub/Sub",
				IPAddress = _selfIp,
				MachineName = Environment.MachineName,
				ProcessID = Process.GetCurrentProcess().Id,
				Status = ConnectivityStatus.Connected,
				ClientVersion = 5300
			};
		}

		private long ClientCount()
		{
			try
			{
				// Any exception from the delegate is reported as zero.
				return _clientCount != null ? _clientCount() : 0;
			}
			catch
			{
				return 0;
			}
		}

		// Returns false for a message id already delivered recently.
		private bool RememberMessage(string id)
		{
			// The memory is a bounded FIFO: the 4097th new id evicts the oldest, so a duplicate
			// older than 4096 ids would be delivered again.
			if (!_recentMessageIds.Add(id))
			{
				return false;
			}

			_recentMessageOrder.Enqueue(id);
			if (_recentMessageOrder.Count > RecentMessageCapacity)
			{
				_recentMessageIds.Remove(_recentMessageOrder.Dequeue());
			}

			return true;
		}

		// Insertion sort keeps messages with equal creation times in arrival order.
		private static void StableSortByCreation(List<Message> batch)
		{
			for (int i = 1; i < batch.Count; i++)
			{
				Message current = batch[i];
				int j = i - 1;
				// The strict comparison keeps equal times in place: creation times 5, 3, 5 become
				// 3, 5, 5 with the first 5 still ahead.
				while (j >= 0 && batch[j].CreationTime > current.CreationTime)
				{
					batch[j + 1] = batch[j];
					j--;
				}
				batch[j + 1] = current;
			}
		}

		private static byte[] PayloadOf(Message message)
		{
			UserBinaryObject body = message.PayLoad as UserBinaryObject;
			if (body == null)
			{
				return null;
			}

			// A null full object becomes an empty payload, so an empty message is still delivered.
			return body.GetFullObject() ?? new byte[0];
		}

		// Pushes one message to every direct and (for plain channels) pattern
		// subscriber; returns how many pushes were accepted.
		private int Deliver(string channel, byte[] payload)
		{
			List<RespConnectionState> direct = null;
			List<KeyValuePair<string, RespConnectionState>> byPattern = null;
			bool sharded = IsShardTopic(channel);
			// Subscribers are copied under _sync and pushed outside it, so subscribe calls are not
			// held up by Push.
			lock (_sync)
			{
				HashSet<RespConnectionState> set;
				if (_channels.TryGetValue(channel, out set) && set.Count > 0)
				{
					direct = new List<RespConnectionState>(set);
				}

				// For a shard topic the empty map is iterated, so no pattern subscriber ever
				// matches it.
				foreach (KeyValuePair<string, HashSet<RespConnectionState>> pattern in sharded ? EmptyPatterns : _patterns)
				{
					if (RespGlob.IsMatch(pattern.Key, channel))
					{
						if (byPattern == null)
						{
							byPattern = new List<KeyValuePair<string, RespConnectionState>>();
						}

						foreach (RespConnectionState subscriber in pattern.Value)
						{
							byPattern.Add(new KeyValuePair<string, RespConnectionState>(pattern.Key, subscriber));
						}
					}
				}
			}

			int delivered = 0;
			if (direct != null)
			{
				// One frame is built and shared by all direct subscribers. Shard frames use the
				// bare name.
				byte[] frame = sharded ? RespPushFrames.ShardMessage(ShardName(channel), payload) : RespPushFrames.Message(channel, payload);
				foreach (RespConnectionState subscriber in direct)
				{
					if (subscriber.Push(frame))
					{
						delivered++;
					}
				}
			}

			if (byPattern != null)
			{
				foreach (KeyValuePair<string, RespConnectionState> entry in byPattern)
				{
					// Pattern frames are built per entry because each frame carries its matching
					// pattern.
					byte[] frame = RespPushFrames.PatternMessage(entry.Key, channel, payload);
					if (entry.Value.Push(frame))
					{
						delivered++;
					}
				}
			}

			return delivered;
		}

		public void Dispose()
		{
			// The exchange makes the body run once, and it also stops EnsurePoller from starting a
			// new thread.
			if (Interlocked.Exchange(ref _disposed, 1) != 0)
			{
				return;
			}

			// Poller thread retires the registration (see PollLoop).
			_wake.Set();
			Thread poller = _poller;
			if (poller != null)
			{
				try { poller.Join(200); } catch { }
			}
		}
	}
}
