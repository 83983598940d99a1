using System;
using System.Collections;
using System.Net;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Caching.Topologies.Clustered;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    using Cache = Alachisoft.NCache.Caching.Cache; // Alachisoft.NCache.Cache is also a namespace
    internal sealed class RespClusterRouter
    {
        private const string Module = "RespClusterRouter";

        /// <summary>
        /// Read once when the type is first used; changing the variable later has no effect until
        /// the process restarts.
        /// </summary>
        internal static readonly bool SelfTestEnabled = ReadSelfTestFlag();

        private readonly int _respPort;
        private readonly IPAddress _selfIp;
        // Logged once so a broken lookup does not turn every GET into a log line at debug volume.
        private bool _warnedUnavailable;

        // LiveIps re-reads the membership at most this often. Membership changes on a topology event, not
        // per command, so a one-second staleness window is invisible.
        private const int LiveRefreshIntervalMs = 1000;
        private System.Net.IPAddress[] _liveIps;
        private int _liveReadAtTicks;
        private bool _everReadLive;

        // A CI image cannot allocate a second IPv4 address to a container, so without this the forwarding
        // path would have nothing to exercise. It makes every remote key resolve to this node on the RESP
        // port: the TCP hop, the per-connection peer socket and the reply relay run, and the answer gets
        // there through a different route. Process-local by design; production leaves it off and keeps the
        // real SelectNode lookup.
        private static bool ReadSelfTestFlag()
        {
            try
            {
                string value = Environment.GetEnvironmentVariable("NCACHE_RESP_FORWARD_SELFTEST");
                // The flag is on only for "1" or "true" in any letter case; an unset variable or
                // any other value leaves it off.
                return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If the variable cannot be read, the flag counts as off.
                return false;
            }
        }

        public RespClusterRouter(int respPort, IPAddress selfIp)
        {
            _respPort = respPort;
            _selfIp = selfIp;
        }

        public RespRoute Resolve(Cache cache, string key)
        {
            if (SelfTestEnabled)
            {
                // In self-test, every key is routed to this node's own RESP port, falling back to
                // loopback when no self address was given. No key is ever treated as local.
                return new RespRoute(_selfIp ?? IPAddress.Loopback, _respPort);
            }

#if CLUSTER_LAYER // the partitioned topology (PartitionedCommonBase, DistributionManager, HashMapBucket) is not in the build yet
            try
            {
                // No partitioning, or nothing to ask it of, means every key lives here.
                PartitionedCommonBase partitioned = GetPartitioned(cache);
                if (partitioned == null)
                {
                    return RespRoute.Local;
                }

                DistributionManager distribution = partitioned.DistributionMgr;
                if (distribution == null)
                {
                    return RespRoute.Local;
                }

                // A null owner, a null self address or a null owner IP all fall back to serving
                // the key locally rather than failing the request.
                Address owner = distribution.SelectNode(key, null);
                if (owner == null)
                {
                    return RespRoute.Local;
                }

                Address self = partitioned.Cluster?.LocalAddress;
                if (self == null)
                {
                    return RespRoute.Local;
                }

                // The peer endpoint differs (RESP port vs cluster port), the host does not, which is why
                // this compares IPAddress and not the full endpoint.
                if (owner.IpAddress == null)
                    return RespRoute.Local;

                // Owners that are no longer in the membership snapshot are served locally rather
                // than forwarded to a node that has left.
                if (!IsLive(partitioned, owner))
                {
                    return RespRoute.Local;
                }

                // Matching on IP alone means two nodes sharing one host always route locally to
                // each other.
                if (self.IpAddress != null && owner.IpAddress.Equals(self.IpAddress))
                    return RespRoute.Local;

                // The remote node is reached on this node's RESP port, which assumes every node
                // uses the same RESP port.
                return new RespRoute(owner.IpAddress, _respPort);
            }
            catch (Exception e)
            {
                // Clustering internals may throw or legitimately return null while still starting or when
                // this is not a partitioned cache. Non-fatal by design; serving locally is the fallback.
                if (!_warnedUnavailable)
                {
                    _warnedUnavailable = true;
                    RespLog.Warn("RespClusterRouter.Resolve",
                        "could not determine key ownership; serving every key locally. " + e);
                }
                return RespRoute.Local;
            }
#else
            return RespRoute.Local;
#endif
        }

#if CLUSTER_LAYER // the partitioned topology (PartitionedCommonBase, DistributionManager, HashMapBucket) is not in the build yet
        // ...whether an address is an actual cluster member right now. The peer table never expires an
        // entry, so the pool is not a source of truth for liveness: a node that left keeps resolving here
        // and the forward dies with nothing to say. Membership is re-read at most once per refresh
        // interval.
        private bool IsLive(PartitionedCommonBase partitioned, Address owner)
        {
            IPAddress[] snapshot = _liveIps;

            // TickCount wraps, but the subtraction still yields the elapsed milliseconds across
            // the wrap. _everReadLive forces a read on the first call.
            if (!_everReadLive || Environment.TickCount - _liveReadAtTicks >= LiveRefreshIntervalMs)
            {
                ArrayList servers = partitioned.Cluster?.Servers;

                if (servers == null)
                {
                    snapshot = null;
                }
                else
                {
                    // The first pass counts eligible members so the array can be sized exactly;
                    // the second pass fills it. Members with a null IP are skipped in both passes.
                    int n = 0;
                    foreach (object o in servers)
                        if (o is Address m && m.IpAddress != null) n++;

                    var fresh = new IPAddress[n];
                    int i = 0;
                    foreach (object o in servers)
                        if (o is Address m && m.IpAddress != null) fresh[i++] = m.IpAddress;
                    snapshot = fresh;
                }

                _liveIps = snapshot;
                _liveReadAtTicks = Environment.TickCount;
                _everReadLive = true;
            }

            // An unknown or empty membership counts every owner as live, so ownership lookup alone
            // decides the route.
            if (snapshot == null || snapshot.Length == 0)
                return true;

            for (int i = 0; i < snapshot.Length; i++)
                if (snapshot[i].Equals(owner.IpAddress))
                    return true;

            return false;
        }
#endif

        public bool IsPartitioned(Cache cache)
        {
            try
            {
#if CLUSTER_LAYER // the partitioned topology (PartitionedCommonBase, DistributionManager, HashMapBucket) is not in the build yet
                return GetPartitioned(cache) != null;
#else
                return false;
#endif
            }
            catch
            {
                return false;
            }
        }

#if CLUSTER_LAYER // the partitioned topology (PartitionedCommonBase, DistributionManager, HashMapBucket) is not in the build yet
        /// <summary>
        /// Returns null for a null cache or context, and for any topology whose CacheImpl is not
        /// partitioned.
        /// </summary>
        private static PartitionedCommonBase GetPartitioned(Cache cache)
        {
            // The runtime type of CacheImpl distinguishes a partitioned cache from any other topology.
            if (cache == null || cache.Context == null)
            {
                return null;
            }
            return cache.Context.CacheImpl as PartitionedCommonBase;
        }
#endif
    }
}
