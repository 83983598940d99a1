/*
 * Records that a bucket's queue has been persisted up to a queue mark, with a flag telling whether
 * the token was generated periodically. It is compact-serialized with the bucket id, the mark and
 * the flag, so it can travel inside an AggregateSyncToken.
 */
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync
{
    internal class QueueSyncToken : IPQueueSyncToken, ICompactSerializable
    {
        private int _bucketId;
        private PersistenceQueueMark _persistenceQueueMark;
        /// <summary>
        /// The transmitter sets this to true for tokens raised by its periodic check when the queue
        /// is empty.
        /// </summary>
        private bool _isPeriodic;

        public bool IsPeriodic
        {
            get
            {
                return _isPeriodic;
            }
            set
            {
                _isPeriodic = value;
            }
        }

        public PersistenceQueueMark QueueMark
        {
            get
            {
                return _persistenceQueueMark;
            }
        }

        public int BucketId
        {
            get
            {
                return _bucketId;
            }
        }

        public QueueSyncToken(int bucketId, PersistenceQueueMark queueMark)
        {
            _bucketId = bucketId;
            _persistenceQueueMark = queueMark;
        }

        #region ICompactSerializable implementation

        public void Deserialize(CompactReader reader)
        {
            _bucketId = reader.ReadInt32();

            // The cast uses as, so a stream holding another object type leaves the mark null
            // instead of throwing.
            _persistenceQueueMark = reader.ReadObject() as PersistenceQueueMark;
            _isPeriodic = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            // The write order must match Deserialize: bucket id, then mark, then periodic flag.
            writer.Write(_bucketId);
            writer.WriteObject(_persistenceQueueMark);
            writer.Write(_isPeriodic);
        }

        #endregion
    }
}
