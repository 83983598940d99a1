/*
 * Answers membership questions from the channel's current member list.
 */
using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class ClusterService
    {
        /// <summary>The members in the cluster now.</summary>
        public ArrayList ActiveServers => Members;

        public bool IsMember(Address node)
        {
            // A null address counts as no member.
            return node != null && _channel.Members.Contains(node);
        }
    }
}
