using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Caching
{
    /// <summary>Raised on the cache's nodes for a notification one of them sent.</summary>
    public delegate void CustomNotificationCallback(object notifId, object data, EventContext eventContext);

    /// <summary>What the bridge's queue asks of the cache that stores its operations.</summary>
    public partial class Cache
    {
        public event CustomNotificationCallback CustomNotif;

        /// <summary>
        /// The first member of a cache's cluster coordinates it. The caches this engine builds have
        /// no cluster, so their one node is that member.
        /// </summary>
        public bool IsCoordinator
        {
            get { return true; }
        }

        /// <summary>Stores a value over whatever the key held; bytes are kept as the cache keeps a client's.</summary>
        /// <returns>The version of the item now stored.</returns>
        public ulong Insert(object key, object value)
        {
            CheckKey(key);
            if (value is byte[] bytes) value = UserBinaryObject.CreateUserBinaryObject(bytes);
            return Insert(key, NewEntry(value, null, null), null, 0, LockAccessType.IGNORE_LOCK,
                new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));
        }

        public void Remove(object key, OperationContext operationContext)
        {
            Remove(key, null, null, null, 0, LockAccessType.IGNORE_LOCK, null, operationContext);
        }

        public void Clear(OperationContext operationContext)
        {
            Clear(null, null, operationContext);
        }

        /// <summary>Sends a notification to the cache's nodes: with no cluster, this node alone.</summary>
        public void SendNotification(object notifId, object data)
        {
            CheckRunning();
            CustomNotificationCallback callback = CustomNotif;
            if (callback != null) callback(notifId, data, new EventContext());
        }
    }
}
