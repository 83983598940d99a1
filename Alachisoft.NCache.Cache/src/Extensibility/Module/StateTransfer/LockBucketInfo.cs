using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Extensibility.Module.StateTransfer.LoggedOperation;

namespace Alachisoft.NCache.Extensibility.Module.StateTransfer
{
    /// <summary>
    /// A bucket of one index halted for transfer: the operations its writer takes meanwhile are logged
    /// here, to be replayed on the member that takes the bucket over.
    /// </summary>
    public class LockBucketInfo
    {
        public LockBucketInfo(int bucketId, string indexName, byte status)
        {
            BucketId = bucketId;
            IndexName = indexName;
            Status = status;
        }

        public int BucketId { get; }

        public string IndexName { get; }

        public byte Status { get; }

        public ClusteredList<ModuleLoggedOperation> GetOperationLogList { get; } = new ClusteredList<ModuleLoggedOperation>();
    }
}
