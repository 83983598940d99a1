using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Data provider used for state txfr contains entries along with the attributes
    /// </summary>
    internal class PORStateTxfrCorresponder : StateTxfrCorresponder
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="distMgr"></param>
        /// <param name="requestingNode"></param>
        internal PORStateTxfrCorresponder(ClusterCacheBase parent,
            DistributionManager distMgr, Address requestingNode) :
            base(parent, distMgr, requestingNode, StateTxfrResponder.PARTITIAL_STATE_TXFR_REQ)
        {
        }

        /// <summary>
        /// A partial transfer reports that it has no logged data. The result is built with the
        /// single true argument and no data.
        /// </summary>
        protected override StateTxfrInfo GetLoggedData(ArrayList bucketIds, bool includeEventMessage)
        {
            return new StateTxfrInfo(true);
        }
    }
}
