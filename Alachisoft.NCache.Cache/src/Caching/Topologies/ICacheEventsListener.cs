namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// What a cache layer tells the layer above it about changes to its items.
    /// </summary>
    public interface ICacheEventsListener
    {
        void OnItemAdded(object key, OperationContext operationContext, EventContext eventContext);

        void OnItemUpdated(object key, OperationContext operationContext, EventContext eventContext);

        void OnItemRemoved(object key, object value, ItemRemoveReason reason, OperationContext operationContext, EventContext eventContext);

        void OnCacheCleared(OperationContext operationContext, EventContext eventContext);

        /// <summary>Tells a client it has something to fetch.</summary>
        void OnPollNotify(string clientId, short callbackId, Events.EventTypeInternal eventType);
    }
}
