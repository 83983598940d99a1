/*
 * Answers state transfer for a caching module using the partial-per-bucket transfer type, passing
 * the module, distribution manager, requesting node and cache context to its base.
 */
using System.Collections;

using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Extensibility.Module
{
    internal class ModulePORStateTxfrCorresponder : ModuleStateTxfrCorresponder
    {
        internal ModulePORStateTxfrCorresponder(CachingModule module, DistributionManager distMgr, Address requestingNode, CacheContext cacheContext)
            : base(module, distMgr, requestingNode, StateTxfrType.PARTIAL_PER_BUCKET, cacheContext) { }

        /// <summary>
        /// Ignores bucketIds and returns a StateTxfrInfo built with false, whichever buckets are
        /// asked for.
        /// </summary>
        protected override StateTxfrInfo GetLoggedData(ArrayList bucketIds)
        {
            return new StateTxfrInfo(false);
        }
    }
}
