using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    using Cache = Alachisoft.NCache.Caching.Cache; // Alachisoft.NCache.Cache is also a namespace
    /// <summary>
    /// One node's serving range: the node at this ip and port holds [<see cref="FirstSlot"/>, <see cref="LastSlot"/>].
    /// The ip is the owning cluster member's; the port is this node's RESP port.
    /// </summary>
    internal sealed class RespSlotRange
    {
        public int FirstSlot;
        public int LastSlot;
        public IPAddress Host;
        public int Port;
        public bool IsLocal;

        public string NodeId
        {
            get { return RespSlotMap.NodeIdFor(Host, Port); }
        }
    }

    internal static class RespSlotMap
    {
        private const string Module = "RespSlotMap";

        // Set once the membership used for publishing has been logged, so it is not repeated on
        // every map build.
        private static bool _loggedMembership;

        /// <summary>
        /// The slot ranges of the cluster and their owners. Null when key hashing is disabled, when this
        /// node is not running a partitioned topology, or when no slot has a live owner.
        /// </summary>
        public static List<RespSlotRange> Build(Cache cache, int respPort)
        {
            if (!RedisKeyHash.Enabled) return null;

#if CLUSTER_LAYER // the partitioned topology (PartitionedCommonBase, DistributionManager, HashMapBucket) is not in the build yet
            try
            {
                PartitionedCommonBase partitioned = cache?.Context?.CacheImpl as PartitionedCommonBase;
                if (partitioned == null) return null;

                DistributionManager manager = partitioned.DistributionMgr;
                if (manager == null) return null;

                // Each entry is a HashMapBucket indexed by bucket number. A missing map or bucket
                // size means there is nothing to publish.
                ArrayList boundaries = manager.InstalledHashMap;
                int bucketSize = manager.BucketSize;
                if (boundaries == null || boundaries.Count == 0 || bucketSize <= 0)
                {
                    return null;
                }

                Address local = partitioned.Cluster != null ? partitioned.Cluster.LocalAddress : null;
                HashSet<string> liveIps = LiveMembers(partitioned, local);

                List<RespSlotRange> ranges = new List<RespSlotRange>();
                RespSlotRange current = null;

                // Redis clusters have 16384 slots. The loop merges runs of consecutive slots owned
                // by the same ip into one range.
                for (int slot = 0; slot < 16384; slot++)
                {
                    int bucket = RedisKeyHash.GetBucketForSlot(slot, bucketSize);
                    Address owner = bucket >= 0 && bucket < boundaries.Count
                        ? OwnerOf(boundaries[bucket] as HashMapBucket, liveIps) : null;

                    if (owner == null)
                    {
                        // An unowned slot: the map omits it rather than guessing.
                        current = null;
                        continue;
                    }

                    // Ownership is compared by ip only. Every node is assumed to serve RESP on the
                    // same respPort.
                    if (current != null
                        && current.Host.Equals(owner.IpAddress)
                        && current.LastSlot == slot - 1)
                    {
                        current.LastSlot = slot;
                        continue;
                    }

                    current = new RespSlotRange
                    {
                        FirstSlot = slot,
                        LastSlot = slot,
                        Host = owner.IpAddress,
                        Port = respPort,
                        IsLocal = local != null && local.IpAddress != null
                                  && owner.IpAddress.Equals(local.IpAddress),
                    };
                    ranges.Add(current);
                }

                return ranges.Count == 0 ? null : ranges;
            }
            catch (Exception ex)
            {
                RespLog.Error(Module + ".Build", "could not build the slot map. " + ex);
                return null;
            }
#else
            return null;
#endif
        }

#if CLUSTER_LAYER // the partitioned topology (PartitionedCommonBase, DistributionManager, HashMapBucket) is not in the build yet
        /// <summary>
        /// The member that can serve a bucket right now: its permanent address while that member is live, its
        /// temporary address otherwise, and null when neither is live.
        /// </summary>
        private static Address OwnerOf(HashMapBucket bucket, HashSet<string> liveIps)
        {
            if (bucket == null) return null;

            if (IsLive(bucket.PermanentAddress, liveIps)) return bucket.PermanentAddress;
            if (IsLive(bucket.TempAddress, liveIps)) return bucket.TempAddress;
            return null;
        }
#endif

        private static bool IsLive(Address address, HashSet<string> liveIps)
        {
            if (address == null || address.IpAddress == null) return false;
            // An empty live set would mean no membership is known, so every address is then
            // treated as live.
            return liveIps.Count == 0 || liveIps.Contains(address.IpAddress.ToString());
        }

#if CLUSTER_LAYER // the partitioned topology (PartitionedCommonBase, DistributionManager, HashMapBucket) is not in the build yet
        /// <summary>
        /// The ips of the nodes that are up, taken from the cluster's server list, with this node's own ip
        /// always included.
        /// </summary>
        private static HashSet<string> LiveMembers(PartitionedCommonBase partitioned, Address local)
        {
            HashSet<string> live = new HashSet<string>();

            ArrayList servers = partitioned.Cluster != null ? partitioned.Cluster.Servers : null;
            if (servers != null)
            {
                foreach (object entry in servers)
                {
                    Address address = entry as Address;
                    if (address != null && address.IpAddress != null)
                    {
                        live.Add(address.IpAddress.ToString());
                    }
                }
            }

            if (local != null && local.IpAddress != null)
            {
                live.Add(local.IpAddress.ToString());
            }

            // Logged once, so the membership used for publishing can be checked against the deployment.
            if (!_loggedMembership)
            {
                _loggedMembership = true;
                RespLog.Warn(Module + ".Build", "live members for slot publishing: " + string.Join(",", new List<string>(live).ToArray()) + " (local " + (local == null ? "?" : local.ToString()) + ")");
            }

            return live;
        }
#endif

        /// <summary>
        /// A 40-character hex node id, stable for a given endpoint - a client that sees this id in two
        /// different slot maps knows both ranges are the same machine.
        /// </summary>
        public static string NodeIdFor(IPAddress host, int port)
        {
            // The id depends only on the ip and port, so every node computes the same id for the
            // same endpoint.
            string endpoint = (host == null ? "0.0.0.0" : host.ToString()) + ":" + port;

            StringBuilder builder = new StringBuilder(40);
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] digest = sha1.ComputeHash(Encoding.ASCII.GetBytes(endpoint));
                foreach (byte b in digest)
                {
                    builder.Append(b.ToString("x2"));
                }
            }
            return builder.ToString();
        }
    }
}
