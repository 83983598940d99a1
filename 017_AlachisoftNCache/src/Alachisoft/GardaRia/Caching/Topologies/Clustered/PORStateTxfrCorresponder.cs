using Alachisoft.GardaRia.Caching.AutoExpiration;
using Alachisoft.GardaRia.Caching.CacheSynchronization;
using Alachisoft.GardaRia.Caching.Queries;
using Alachisoft.GardaRia.Common;
using Alachisoft.GardaRia.Common.Enum;
using Alachisoft.GardaRia.Common.Net;
using Alachisoft.GardaRia.Common.Stats;
using System.Collections;
using Alachisoft.GardaRia.Common.DataReader;
using Alachisoft.GardaRia.Common.Util;
using Alachisoft.GardaRia.Caching.Util;
using Alachisoft.GardaRia.Parser;
using Alachisoft.GardaRia.Common.Pooling;
using Alachisoft.GardaRia.Database;
using Alachisoft.GardaRia.Caching.Pooling;
using Alachisoft.GardaRia.Caching.Topologies.Clustered.Functions;
using Alachisoft.GardaRia.Caching.Topologies.Clustered.Events;
using Alachisoft.GardaRia.Caching.Topologies.Clustered.Operations;

namespace Alachisoft.GardaRia.Caching.Topologies.Clustered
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
