/*
 * Base for the operations queued for persistence: each carries a key, the bucket it maps to, an
 * operation id and an optional queue mark, and reports an estimated in-memory size. Compact
 * serialization writes only the key and bucket id. Subclasses call the base Serialize and
 * Deserialize first and append their own fields in the same order.
 */
using System.Runtime.Remoting;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.Caching.Queries.Filters;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    internal abstract class AbstractPersistenceOperation : ICompactSerializable, ISizable
    {
        public string Key { get; set; }
        public int BucketId { get; set; }
        public long OperationId { get; set; }
        public PersistenceQueueMark AssociatedQueueMark { get; set; }

        public int Size => InMemorySize;
        /// <summary>
        /// Estimate: key string size plus an int for BucketId and a long for OperationId;
        /// subclasses add their own fields on top of this.
        /// </summary>
        public virtual int InMemorySize => MemoryUtil.GetStringSize(Key) + sizeof(int) + sizeof(long);

        public AbstractPersistenceOperation(string key)
        {
            Key = key;
            BucketId = FilterHelper.GetBucketID(key);
        }

        public AbstractPersistenceOperation(int bucketId)
        {
            BucketId = bucketId;
        }

        public virtual void Deserialize(CompactReader reader)
        {
            Key = reader.ReadObject() as string;
            BucketId = reader.ReadInt32();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Key);
            writer.Write(BucketId);
        }
    }
}
