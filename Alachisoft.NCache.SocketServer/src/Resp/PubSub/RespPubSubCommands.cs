/*
 * Implements the RESP pub/sub commands by reading each request's arguments, handing subscription
 * bookkeeping and publishing to a shared RespPubSubHub, and writing replies through a RespWriter.
 * The sharded variants reuse the plain code paths with a flag. That flag maps each channel to its
 * prefixed shard topic through RespPubSubHub.ShardTopic, so shard and plain subscriptions share
 * one per-connection channel set and differ only by that prefix. Subscribe and unsubscribe write
 * one acknowledgement per channel, with a count recomputed from the connection state under its
 * SubSync lock after each hub call. Every handler returns Continue, including after an argument
 * error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.PubSub
{
	// SUBSCRIBE / PSUBSCRIBE / UNSUBSCRIBE / PUNSUBSCRIBE / PUBLISH / PUBSUB.
	internal static class RespPubSubCommands
	{
		// Commands a connection may still send while it holds subscriptions.
		private static readonly HashSet<string> AllowedInSubscriberMode = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"SUBSCRIBE", "UNSUBSCRIBE", "PSUBSCRIBE", "PUNSUBSCRIBE",
			"SSUBSCRIBE", "SUNSUBSCRIBE",
			"PING", "QUIT", "RESET", "HELLO",
		};

		/// <summary>
		/// Matching ignores case, so "subscribe" and "SUBSCRIBE" both pass, and a null command is
		/// never allowed.
		/// </summary>
		public static bool IsAllowedInSubscriberMode(string command)
		{
			return command != null && AllowedInSubscriberMode.Contains(command);
		}

		public static RespCommandOutcome Subscribe(
			RespRequest request, RespWriter writer, RespConnectionState state, RespPubSubHub hub)
		{
			return Subscribe(request, writer, state, hub, sharded: false);
		}

		/// <summary>
		/// Arguments are checked and subscribed in order, and an unusable channel stops the loop
		/// after the acks already written. For example, SUBSCRIBE a "" b writes an ack for a, then
		/// an error, and leaves b unsubscribed.
		/// </summary>
		public static RespCommandOutcome Subscribe(
			RespRequest request, RespWriter writer, RespConnectionState state, RespPubSubHub hub, bool sharded)
		{
			if (request.ArgCount < 1)
			{
				return WrongArgs(writer, sharded ? "ssubscribe" : "subscribe");
			}

			for (int i = 0; i < request.ArgCount; i++)
			{
				string channel = Text(request.GetArg(i));
				if (!IsUsableChannel(channel))
				{
					return BadChannel(writer, channel);
				}

				if (sharded)
				{
					// The hub stores the prefixed topic, while the ack echoes the bare name and
					// counts only shard topics.
					hub.Subscribe(state, RespPubSubHub.ShardTopic(channel));
					RespPushFrames.WriteAck(writer, "ssubscribe", channel, ShardCount(state));
				}
				else
				{
					hub.Subscribe(state, channel);
					RespPushFrames.WriteAck(writer, "subscribe", channel, PlainCount(state));
				}
			}

			return RespCommandOutcome.Continue;
		}

		/// <summary>
		/// Patterns go to the hub without the IsUsableChannel check that channels get, and each ack
		/// carries PlainCount.
		/// </summary>
		public static RespCommandOutcome PSubscribe(
			RespRequest request, RespWriter writer, RespConnectionState state, RespPubSubHub hub)
		{
			if (request.ArgCount < 1)
			{
				return WrongArgs(writer, "psubscribe");
			}

			for (int i = 0; i < request.ArgCount; i++)
			{
				string pattern = Text(request.GetArg(i));
				hub.PSubscribe(state, pattern);
				RespPushFrames.WriteAck(writer, "psubscribe", pattern, PlainCount(state));
			}

			return RespCommandOutcome.Continue;
		}

		public static RespCommandOutcome Unsubscribe(
			RespRequest request, RespWriter writer, RespConnectionState state, RespPubSubHub hub)
		{
			return Unsubscribe(request, writer, state, hub, sharded: false);
		}

		public static RespCommandOutcome Unsubscribe(
			RespRequest request, RespWriter writer, RespConnectionState state, RespPubSubHub hub, bool sharded)
		{
			string command = sharded ? "sunsubscribe" : "unsubscribe";
			List<string> targets = Targets(request, state, patterns: false, sharded);
			// With no arguments, Targets returns every channel of this family the connection
			// holds. If it holds none, a single ack with a null channel is written.
			if (targets.Count == 0)
			{
				RespPushFrames.WriteAck(writer, command, null, sharded ? ShardCount(state) : PlainCount(state));
				return RespCommandOutcome.Continue;
			}

			// Names are not checked against the connection's subscriptions. An unknown name still
			// gets an ack, and the hub call removes nothing.
			foreach (string channel in targets)
			{
				if (sharded)
				{
					hub.Unsubscribe(state, RespPubSubHub.ShardTopic(channel));
					RespPushFrames.WriteAck(writer, command, channel, ShardCount(state));
				}
				else
				{
					hub.Unsubscribe(state, channel);
					RespPushFrames.WriteAck(writer, command, channel, PlainCount(state));
				}
			}

			return RespCommandOutcome.Continue;
		}

		public static RespCommandOutcome PUnsubscribe(
			RespRequest request, RespWriter writer, RespConnectionState state, RespPubSubHub hub)
		{
			// Bare PUNSUBSCRIBE takes every pattern the connection holds, and an empty result
			// gives one ack with a null pattern.
			List<string> targets = Targets(request, state, patterns: true, sharded: false);
			if (targets.Count == 0)
			{
				RespPushFrames.WriteAck(writer, "punsubscribe", null, PlainCount(state));
				return RespCommandOutcome.Continue;
			}

			foreach (string pattern in targets)
			{
				hub.PUnsubscribe(state, pattern);
				RespPushFrames.WriteAck(writer, "punsubscribe", pattern, PlainCount(state));
			}

			return RespCommandOutcome.Continue;
		}

		// A usable channel is non-empty, holds no '>' and does not use the
		// reserved shard prefix.
		internal static bool IsUsableChannel(string channel)
		{
			return !string.IsNullOrEmpty(channel)
				&& channel.IndexOf('>') < 0
				// "__ncresp_shard__:" prefixes shard topics; reserving it keeps a
				// plain SUBSCRIBE off the shard topics.
				&& !RespPubSubHub.IsShardTopic(channel);
		}

		private static RespCommandOutcome BadChannel(RespWriter writer, string channel)
		{
			// Every IsUsableChannel failure lands here, including a name that starts with the
			// shard prefix.
			writer.WriteError("ERR channel name may not be empty or contain '>' (got '" + channel + "')");
			return RespCommandOutcome.Continue;
		}

		public static RespCommandOutcome Publish(
			RespRequest request, RespWriter writer, RespPubSubHub hub)
		{
			return Publish(request, writer, hub, sharded: false);
		}

		public static RespCommandOutcome Publish(
			RespRequest request, RespWriter writer, RespPubSubHub hub, bool sharded)
		{
			// A channel and a payload are both required, and the payload goes to the hub as raw
			// bytes without UTF-8 decoding.
			if (request.ArgCount != 2)
			{
				return WrongArgs(writer, sharded ? "spublish" : "publish");
			}

			string channel = Text(request.GetArg(0));
			if (!IsUsableChannel(channel))
			{
				return BadChannel(writer, channel);
			}

			// Shard topics are separate NCache topics, so a plain subscriber never
			// sees a shard-published message (and vice versa), matching Redis.
			long delivered = hub.Publish(sharded ? RespPubSubHub.ShardTopic(channel) : channel, request.GetArg(1));
			// The reply is the hub's count of local subscribers found at publish time, not a count
			// of confirmed pushes.
			writer.WriteInteger(delivered);
			return RespCommandOutcome.Continue;
		}

		// CHANNELS/NUMSUB cover plain channels only and SHARDCHANNELS/SHARDNUMSUB
		// cover only shard channels, so a same-named plain and shard pair cannot
		// double count.
		public static RespCommandOutcome PubSub(RespRequest request, RespWriter writer, RespPubSubHub hub)
		{
			if (request.ArgCount < 1)
			{
				return WrongArgs(writer, "pubsub");
			}

			if (request.ArgEquals(0, "CHANNELS") || request.ArgEquals(0, "SHARDCHANNELS"))
			{
				// The optional second argument is a glob filter. Without it, every active channel
				// of the chosen family is listed.
				string pattern = request.ArgCount > 1 ? Text(request.GetArg(1)) : null;
				List<string> channels = hub.ActiveChannels(pattern, request.ArgEquals(0, "SHARDCHANNELS"));
				writer.WriteArrayHeader(channels.Count);
				foreach (string entry in channels)
				{
					writer.WriteBulkString(entry);
				}
				return RespCommandOutcome.Continue;
			}

			if (request.ArgEquals(0, "NUMSUB") || request.ArgEquals(0, "SHARDNUMSUB"))
			{
				bool sharded = request.ArgEquals(0, "SHARDNUMSUB");
				// The reply is a flat array of name/count pairs: NUMSUB a b gives four elements,
				// a, count(a), b, count(b). Names are looked up as given, and an unknown one
				// counts zero.
				int pairs = request.ArgCount - 1;
				writer.WriteArrayHeader(pairs * 2);
				for (int i = 1; i < request.ArgCount; i++)
				{
					string channel = Text(request.GetArg(i));
					writer.WriteBulkString(channel);
					writer.WriteInteger(hub.SubscriberCount(sharded ? RespPubSubHub.ShardTopic(channel) : channel));
				}
				return RespCommandOutcome.Continue;
			}

			if (request.ArgEquals(0, "NUMPAT"))
			{
				// This counts distinct patterns held on this node, so two connections on the same
				// pattern count once.
				writer.WriteInteger(hub.PatternCount);
				return RespCommandOutcome.Continue;
			}

			writer.WriteError("ERR Unknown PUBSUB subcommand or wrong number of arguments");
			return RespCommandOutcome.Continue;
		}

		/// <summary>
		/// Explicit arguments are returned as given, duplicates included. Only the bare form reads
		/// the connection's own sets, copying them under SubSync so the hub can change those sets
		/// while the caller iterates the copy.
		/// </summary>
		private static List<string> Targets(RespRequest request, RespConnectionState state, bool patterns, bool sharded)
		{
			List<string> targets = new List<string>();
			if (request.ArgCount > 0)
			{
				for (int i = 0; i < request.ArgCount; i++)
				{
					targets.Add(Text(request.GetArg(i)));
				}
				return targets;
			}

			// Bare *UNSUBSCRIBE unsubscribes everything of its own family: bare
			// UNSUBSCRIBE only ever covers plain channels, bare SUNSUBSCRIBE only
			// shard ones.
			lock (state.SubSync)
			{
				if (patterns)
				{
					targets.AddRange(state.Patterns);
				}
				else
				{
					foreach (string topic in state.Channels)
					{
						if (RespPubSubHub.IsShardTopic(topic) == sharded)
						{
							// Shard topics are turned back into bare names because the caller
							// applies ShardTopic again before calling the hub.
							targets.Add(sharded ? RespPubSubHub.ShardName(topic) : topic);
						}
					}
				}
			}

			return targets;
		}

		/// <summary>
		/// Shard counts are not stored; every call scans the connection's channel topics.
		/// </summary>
		private static int ShardCount(RespConnectionState state)
		{
			lock (state.SubSync)
			{
				int count = 0;
				foreach (string topic in state.Channels)
				{
					if (RespPubSubHub.IsShardTopic(topic))
					{
						count++;
					}
				}
				return count;
			}
		}

		private static int PlainCount(RespConnectionState state)
		{
			lock (state.SubSync)
			{
				// The plain count is state.SubscriptionCount minus the shard topics. C# locks are
				// re-entrant, so the nested lock on SubSync inside ShardCount does not block.
				return state.SubscriptionCount - ShardCount(state);
			}
		}

		private static RespCommandOutcome WrongArgs(RespWriter writer, string command)
		{
			writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
			return RespCommandOutcome.Continue;
		}

		private static string Text(byte[] value)
		{
			// A null argument becomes empty, which IsUsableChannel then rejects for the channel
			// commands.
			return value == null ? string.Empty : Encoding.UTF8.GetString(value);
		}
	}
}
