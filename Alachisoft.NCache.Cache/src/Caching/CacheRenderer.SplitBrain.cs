using System.Collections;
using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Topologies.Clustered;
using Alachisoft.NCache.Config;
using Alachisoft.NGroups;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// The calls a cluster-split manager makes on the manager of the same cache on another server:
    /// each goes to that member's cluster port as a probe, which reaches the member whether or not
    /// it is in this member's cluster.
    /// </summary>
    public partial class CacheRenderer
    {
        /// <summary>
        /// How the process's host restarts a cache it serves (stops it and starts it with all it
        /// serves it with); false for a cache it does not serve. Null where caches run without a
        /// host; a cache not restarted by it stops and starts itself.
        /// </summary>
        public static System.Func<Cache, bool> CacheRestarter { get; set; }

        public double GetWeightedScore(string cacheName, string serverName)
        {
            return (double)Call(cacheName, serverName, "WeightedScore");
        }

        public IList<Address> GetMembers(string cacheName, string serverName)
        {
            return (IList<Address>)Call(cacheName, serverName, "Members");
        }

        public bool ProcessMergeJudgment(string cacheName, string serverName, string source, MergeJudgment judgment, OperationType operation)
        {
            return (bool)Call(cacheName, serverName, "ProcessMergeJudgment", judgment, source, (int)operation);
        }

        public bool AcqurieClusterMergeLock(string cacheName, string serverName, string source, MergeLock lockInst)
        {
            return (bool)Call(cacheName, serverName, "AcqurieClusterMergeLock", lockInst, source);
        }

        public bool ReleaseClusterMergeLock(string cacheName, string serverName, string source, MergeLock lockInst)
        {
            return (bool)Call(cacheName, serverName, "ReleaseClusterMergeLock", lockInst, source);
        }

        public bool Ping(string cacheName, string serverName, MergeLock lockInst)
        {
            return (bool)Call(cacheName, serverName, "Ping", lockInst);
        }

        public bool RestartCache(string cacheName, string serverName, MergeLock lockInst)
        {
            return (bool)Call(cacheName, serverName, "Restart", lockInst);
        }

        public bool PerformMergeFeasibilityChecks(string cacheName, string serverName, IEnumerable members, bool isServerToServerTlsEnabled)
        {
            List<string> addresses = new List<string>();
            foreach (IPAddress member in members) addresses.Add(member.ToString());
            return (bool)Call(cacheName, serverName, "PerformMergeFeasibilityChecks", addresses.ToArray(), isServerToServerTlsEnabled);
        }

        private static object Call(string cacheName, string serverName, string operation, params object[] arguments)
        {
            Address member = ConfigHelper.GetClusterAddress(cacheName, serverName)
                ?? throw new System.InvalidOperationException("The configuration of cache '" + cacheName + "' names no server " + serverName + ".");
            object[] request = new object[arguments.Length + 1];
            request[0] = operation;
            arguments.CopyTo(request, 1);
            return TcpChannel.Call(member, cacheName, request, ConfigHelper.GetOperationTimeout(cacheName));
        }
    }
}
