using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Alachisoft.NCache.Common.Topologies.Clustered;
using Alachisoft.NCache.Config;

namespace Alachisoft.NCache.Caching
{
    /// <summary>What a cluster-split manager asks of its own split.</summary>
    internal class ClusterSplitComHandler
    {
        private const string Name = "ClusterSplitComHandler";

        private readonly ClusterSplitManager _manager;
        private readonly string _cacheName;
        private readonly Logger _logger;

        internal ClusterSplitComHandler(ClusterSplitManager manager, string cacheName, Logger logger)
        {
            _manager = manager;
            _cacheName = cacheName;
            _logger = logger;
        }

        /// <summary>The other split may merge with this one: each of its members is a server of this cache's configuration and none is in this split.</summary>
        internal bool PerformMergeFeasibilityChecks(IEnumerable<IPAddress> otherMembers)
        {
            ISet<IPAddress> configured = ConfigHelper.GetServerListFromConfig(_cacheName);
            ISet<IPAddress> own = SplitManagementUtility.GetActivePartitions(_manager.Members);
            foreach (IPAddress member in otherMembers)
            {
                if (!configured.Contains(member) || own.Contains(member) && !member.Equals(_manager.Address.IpAddress))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sets this split back to serving after a merge it lost did not complete. The split keeps
        /// serving during a merge in this version (it is never set off-line), so only the log says so.
        /// </summary>
        internal void SetOnline()
        {
            _logger.Log(Name, LogMessageResource.OnlineOperationMode, EventLogEntryType.Information, LogLevel.CacheLog);
        }
    }
}
