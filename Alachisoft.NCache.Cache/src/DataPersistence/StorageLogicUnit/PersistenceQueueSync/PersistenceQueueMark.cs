/*
 * Marks a position in one bucket's persistence queue by bucket id and sequence id. Sync tokens and
 * pending clears compare marks by Id to tell which queued work is covered. The mark can be
 * compact-serialized, cloned and sized, and it reports a fixed size.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync
{
    /// <remarks>
    /// Queue Mark has to be serializable
    /// </remarks>
    public class PersistenceQueueMark : ISizable, ICompactSerializable, ICloneable
    {
        public long Id { get; private set; }

        public int BucketId { get; private set; }

        public string Address { get; set; }
        public int Size
        {
            get { return InMemorySize; }
        }

        public int InMemorySize
        {
            get
            {
                // The size is the same 13 no matter what Address holds, and Size returns this
                // value unchanged.
                int size = 13;//Size of id and bucketId
                return size;
            }
        }

        public bool IsPeriodic { get; internal set; }

        public PersistenceQueueMark(int bucketId, long id)
        {
            this.Id = id;
            this.BucketId = bucketId;
        }

        #region ICompactSerializable implementation

        /// <summary>
        /// Only BucketId and Id are copied, so Address and IsPeriodic keep their defaults in the
        /// clone.
        /// </summary>
        public object Clone()
        {
            return new PersistenceQueueMark(this.BucketId, this.Id);
        }

        /// <summary>
        /// Reads Id and then BucketId, the order Serialize writes them in; Address and IsPeriodic
        /// are not part of the stream.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            Id = reader.ReadInt64();
            BucketId = reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Id);
            writer.Write(BucketId);
        }

        #endregion
    }
}
