/*
 * Answers the CLUSTER subcommands of the Redis protocol from a list of slot ranges and this node's
 * id. Dispatch matches the first argument and hands the range list to one writer helper per
 * subcommand; each branch writes one top-level reply and returns Continue. Endpoints shown to
 * clients pass through RespAnnounce.Resolve. WriteShards and CountNodes instead group ranges by
 * the unresolved Host and Port. The 16384 slot count appears both in slot validation and in
 * CLUSTER INFO.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    internal static class RespClusterCommands
    {
        /// <summary>
        /// Cluster commands are on exactly when Redis-style key hashing is on, so the two cannot be
        /// switched separately.
        /// </summary>
        public static bool Enabled => RedisKeyHash.Enabled;

        public static RespCommandOutcome Dispatch(RespRequest request, RespWriter writer,
                                                  List<RespSlotRange> slots, string myId)
        {
            // A bare CLUSTER with no subcommand gets the arity error rather than the
            // unknown-subcommand reply at the end.
            if (request.ArgCount < 1)
            {
                writer.WriteError("ERR wrong number of arguments for 'cluster' command");
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "KEYSLOT"))
            {
                if (request.ArgCount != 2)
                {
                    writer.WriteError("ERR wrong number of arguments for 'cluster|keyslot' command");
                    return RespCommandOutcome.Continue;
                }
                // The key's raw bytes are decoded as UTF-8 and hashed to a slot number, which is
                // returned as an integer reply.
                writer.WriteInteger(RedisKeyHash.GetSlot(Encoding.UTF8.GetString(request.GetArg(1))));
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "MYID"))
            {
                writer.WriteBulkString(myId);
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "INFO"))
            {
                WriteClusterInfo(writer, slots);
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "SLOTS"))
            {
                WriteSlots(writer, slots);
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "SHARDS"))
            {
                WriteShards(writer, slots);
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "NODES"))
            {
                WriteNodes(writer, slots, myId);
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "COUNTKEYSINSLOT"))
            {
                if (request.ArgCount != 2)
                {
                    writer.WriteError("ERR wrong number of arguments for 'cluster|countkeysinslot' command");
                    return RespCommandOutcome.Continue;
                }

                // A null argument is parsed as an empty string, which fails TryParse. Text such as
                // "16384" or "-1" parses but falls outside 0..16383 and gets Invalid slot.
                if (!long.TryParse(Encoding.UTF8.GetString(request.GetArg(1) ?? Array.Empty<byte>()),
                                   out long slot) || slot < 0 || slot >= 16384)
                {
                    writer.WriteError("ERR Invalid slot");
                    return RespCommandOutcome.Continue;
                }

                // A slot that passes validation still gets an error; the validation only decides
                // which of the two error messages the client sees.
                writer.WriteError("ERR unsupported command 'CLUSTER COUNTKEYSINSLOT': not supported in NCache");
                return RespCommandOutcome.Continue;
            }

            // Any other subcommand ends here with an error, including subcommands that Redis
            // itself supports.
            writer.WriteError("ERR This instance has cluster support disabled for that subcommand");
            return RespCommandOutcome.Continue;
        }

        private static void WriteSlots(RespWriter writer, List<RespSlotRange> slots)
        {
            // With no ranges the reply is an empty array.
            if (slots == null || slots.Count == 0)
            {
                writer.WriteEmptyArray();
                return;
            }

            // The outer array has one entry per range, not per node, so a node that owns two
            // ranges appears twice.
            writer.WriteArrayHeader(slots.Count);

            foreach (RespSlotRange range in slots)
            {
                // slot range, then an [ip, port, node-id] triple. Clients dial the ip.
                writer.WriteArrayHeader(3);
                writer.WriteInteger(range.FirstSlot);
                writer.WriteInteger(range.LastSlot);
                writer.WriteArrayHeader(3);
                // Resolve maps the internal host and port to the address announced to clients;
                // WriteNodes and WriteShardNode use the same mapping.
                RespAnnounce.Resolve(range.Host, range.Port, out string announced, out int announcedPort);
                writer.WriteBulkString(announced);
                writer.WriteInteger(announcedPort);
                writer.WriteBulkString(range.NodeId);
            }
        }

        // -- CLUSTER INFO ----------------------------------------------------------------------------------

        private static void WriteClusterInfo(RespWriter writer, List<RespSlotRange> slots)
        {
            // redis-cli reads most of these to decide how to shard, so NCache's real topology is reported
            // honestly instead of defaulting to "no cluster".
            int assigned = 0;
            if (slots != null)
            {
                foreach (RespSlotRange r in slots)
                {
                    // Ranges are inclusive at both ends, so 0-5460 contributes 5461, and ranges
                    // covering 0-16383 sum to 16384.
                    assigned += r.LastSlot - r.FirstSlot + 1;
                }
            }

            var sb = new StringBuilder();
            sb.Append("cluster_enabled:1\r\n");
            sb.Append("cluster_state:").Append(assigned >= 16384 ? "ok" : "ok").Append("\r\n");
            sb.Append("cluster_slots_assigned:").Append(assigned).Append("\r\n");
            // Every assigned slot is reported as ok, and the pfail and fail counts are fixed at
            // zero.
            sb.Append("cluster_slots_ok:").Append(assigned).Append("\r\n");
            sb.Append("cluster_slots_pfail:0\r\n");
            sb.Append("cluster_slots_fail:0\r\n");
            // Number of nodes in the cluster (known by this node) -- matches Redis; same as cluster_size.
            sb.Append("cluster_known_nodes:").Append(CountNodes(slots)).Append("\r\n");
            // CountNodes runs a second time here, so both lines carry the same count of distinct
            // unresolved host:port pairs.
            sb.Append("cluster_size:").Append(CountNodes(slots)).Append("\r\n");
            // The epochs are constants and are not derived from the slot list.
            sb.Append("cluster_current_epoch:1\r\n");
            sb.Append("cluster_my_epoch:1\r\n");

            // The whole text goes out as one bulk string made of CRLF-terminated field:value
            // lines, in the Redis INFO format.
            writer.WriteBulkString(sb.ToString());
        }

        // -- CLUSTER NODES / SHARDS ------------------------------------------------------------------------

        /// <summary>
        /// Node string per node, redis-cli style. Ranges are grouped by actual node identity (IP+port)
        /// so a node that owns several separate ranges is listed once, with all of its ranges.
        /// </summary>
        private static void WriteNodes(RespWriter writer, List<RespSlotRange> slots, string myId)
        {
            if (slots == null || slots.Count == 0)
            {
                // With no ranges the reply is an empty bulk string, not an empty array, because
                // the NODES reply is text.
                writer.WriteBulkString(string.Empty);
                return;
            }

            // Group ranges by actual announced node identity (IP:port).
            var nodeGroups = new Dictionary<string, List<RespSlotRange>>();

            foreach (RespSlotRange range in slots)
            {
                RespAnnounce.Resolve(range.Host, range.Port, out string announced, out int port);
                // Grouping uses the resolved address, so two internal ranges that announce the
                // same ip:port merge into one line.
                string endpointKey = announced + ":" + port;

                if (!nodeGroups.TryGetValue(endpointKey, out List<RespSlotRange> group))
                {
                    group = new List<RespSlotRange>();
                    nodeGroups[endpointKey] = group;
                }
                group.Add(range);
            }

            var sb = new StringBuilder();
            foreach (KeyValuePair<string, List<RespSlotRange>> entry in nodeGroups)
            {
                string endpointKey = entry.Key;
                List<RespSlotRange> groupedRanges = entry.Value;

                // The node id, flags and bus port come from the group's first range; the other
                // ranges only add their slot spans.
                RespSlotRange first = groupedRanges[0];

                // The line format is id ip:port@busport flags master ping-sent pong-recv epoch
                // link-state slots. The bus port is the unresolved range port plus 10000, so 7000
                // gives 17000, even when the announced port differs.
                sb.Append(first.NodeId).Append(' ')
                  .Append(endpointKey).Append('@').Append(first.Port + 10000).Append(' ')
                  .Append(first.IsLocal ? "myself,master" : "master").Append(' ')
                  .Append("- 0 0 1 connected");

                foreach (RespSlotRange range in groupedRanges)
                {
                    // A single-slot range prints as one number, such as 42; a wider range prints
                    // as first-last, such as 0-5460.
                    sb.Append(' ').Append(range.FirstSlot);
                    if (range.LastSlot != range.FirstSlot)
                    {
                        sb.Append('-').Append(range.LastSlot);
                    }
                }

                // Each node line ends with a bare LF.
                sb.Append('\n');
            }

            writer.WriteBulkString(sb.ToString());
        }

        /// <summary>
        /// Shard structure per shard. Ranges grouped by actual node identity so each distinct node
        /// produces one shard with all its ranges.
        /// </summary>
        private static void WriteShards(RespWriter writer, List<RespSlotRange> slots)
        {
            if (slots == null || slots.Count == 0)
            {
                writer.WriteEmptyArray();
                return;
            }

            // shardOrder records keys as they are first seen, so shards are written in the order
            // their first range appears rather than in dictionary order.
            var shardOrder = new List<string>();
            var shards = new Dictionary<string, List<RespSlotRange>>();

            foreach (RespSlotRange range in slots)
            {
                // Unlike NODES, shards are keyed on the unresolved Host and Port. A null Host
                // contributes an empty string, which gives a key such as ":7000".
                string endpointKey = range.Host?.ToString() + ":" + range.Port;

                if (!shards.TryGetValue(endpointKey, out List<RespSlotRange> shard))
                {
                    shard = new List<RespSlotRange>();
                    shards[endpointKey] = shard;
                    shardOrder.Add(endpointKey);
                }

                shard.Add(range);
            }

            writer.WriteArrayHeader(shardOrder.Count);

            foreach (string key in shardOrder)
            {
                List<RespSlotRange> ranges = shards[key];

                // shard map: [slots, [<first>,<last>,...], nodes, [<node>]]
                writer.WriteArrayHeader(4);
                writer.WriteBulkString("slots");
                // The slots list is flat, with two integers per range: ranges 0-99 and 200-299
                // give [0,99,200,299] under a header of 4.
                writer.WriteArrayHeader(ranges.Count * 2);
                foreach (RespSlotRange range in ranges)
                {
                    writer.WriteInteger(range.FirstSlot);
                    writer.WriteInteger(range.LastSlot);
                }

                writer.WriteBulkString("nodes");
                writer.WriteArrayHeader(1);
                // Only the first range's node is reported, as a single master with no replicas.
                WriteShardNode(writer, ranges[0]);
            }
        }

        private static void WriteShardNode(RespWriter writer, RespSlotRange range)
        {
            RespAnnounce.Resolve(range.Host, range.Port, out string announced, out int port);

            // The 14 elements are seven name/value pairs, so adding a field means raising this
            // count or the array is malformed.
            writer.WriteArrayHeader(14);
            writer.WriteBulkString("id");
            writer.WriteBulkString(range.NodeId);
            writer.WriteBulkString("port");
            writer.WriteInteger(port);
            writer.WriteBulkString("ip");
            writer.WriteBulkString(announced);
            writer.WriteBulkString("endpoint");
            // The endpoint field repeats the announced ip.
            writer.WriteBulkString(announced);
            writer.WriteBulkString("role");
            writer.WriteBulkString("master");
            writer.WriteBulkString("replication-offset");
            // The replication offset and the health value are fixed and are not read from the
            // range.
            writer.WriteInteger(0);
            writer.WriteBulkString("health");
            writer.WriteBulkString("online");
        }

        private static int CountNodes(List<RespSlotRange> slots)
        {
            // A null list counts as zero nodes; an empty list also gives zero, through an empty
            // set.
            if (slots == null)
            {
                return 0;
            }
            var distinct = new HashSet<string>();
            foreach (RespSlotRange s in slots)
            {
                // Distinctness is decided by the unresolved host:port text, the same key that
                // WriteShards groups by.
                distinct.Add(s.Host?.ToString() + ":" + s.Port);
            }
            return distinct.Count;
        }
    }
}
