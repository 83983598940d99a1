/*
 * An operation identified only by a bucket id; its key is left null.
 */
namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    internal class ClearBucketDataOperation : AbstractPersistenceOperation
    {
        public ClearBucketDataOperation(int bucketId) : base(bucketId)
        {
        }
    }
}
