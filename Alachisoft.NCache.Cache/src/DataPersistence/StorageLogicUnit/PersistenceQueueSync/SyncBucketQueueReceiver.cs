using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using System;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync
{
    // This class is for accepting sync tokens
    // and sharing this sync token with sync transmitter to att the queue mark here.
    // Intermediate sync token will be accepted upon delettion of muliple sets
    // But to-transmit sync token will be based on a threshold
    // Sending sync token to enqueue this sync token to respective queue

    internal class SyncBucketQueueReceiver
    {
        /// <summary>
        /// Holds at most one pending sync token for a bucket; a newer token replaces the older one.
        /// </summary>
        private int _bucketId;
        private IPQueueSyncToken _queueSyncToken;
        private object _mutex = new object();

        public object SyncRoot
        {
            get 
            {
                return _mutex;
            }
        }

        public IPQueueSyncToken QueueSyncToken
        {
            get
            {
                lock (_mutex)
                {
                    return _queueSyncToken;
                }
            }
        }

        public SyncBucketQueueReceiver(int bucketId)
        {
            _bucketId = bucketId;

        }

        public void AddSyncToken(IPQueueSyncToken syncToken)
        {
            
            lock(_mutex)
            {
                if (IsNewToken(syncToken))
                {
                    _queueSyncToken = syncToken;
                }
            }
        }

        internal void OnTokenApplied(IPQueueSyncToken token)
        {
            lock (_mutex)
            {
                // Clears the pending token once a token at or past its mark id is applied, e.g.
                // applied 7 clears pending 5 or 7 but not 9.
                if (_queueSyncToken != null && (token.QueueMark.Id >= _queueSyncToken.QueueMark.Id))
                {
                    _queueSyncToken = null;
                }
            }
        }

        private bool IsNewToken(IPQueueSyncToken syncToken)
        {
            if (_queueSyncToken == null) return true;

            // A mark from another address is always taken, since ids from different senders cannot
            // be compared; a null Address on either mark throws here.
            if (!syncToken.QueueMark.Address.Equals(_queueSyncToken.QueueMark.Address))
            {
                return true;
            }

            // Equal ids from the same address are not new, so a repeated token is ignored.
            return syncToken.QueueMark.Id > _queueSyncToken.QueueMark.Id;
        }
    }
}
