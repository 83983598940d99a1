using System.Collections;

namespace Alachisoft.NCache.Cache.Caching.Topologies.Clustered
{
    /// <summary>Takes the batches an asynchronous replicator sends to a replica.</summary>
    public interface IReplicationHandler
    {
        /// <summary>
        /// Sends one batch: the operation codes with their operands, the values that travel beside
        /// them, the operations' sizes, the batch's sequence number and the cluster view it was made in.
        /// </summary>
        void ReplicateOperations(IList opCodes, IList info, IList userPayLoads, IList compilationInfo, ulong seqId, long viewId);

        /// <summary>Whether there is a replica to send to now.</summary>
        bool ShouldContinueReplication();
    }
}
