using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Common.Events;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// Key notifications, pull notifications, streams, continuous queries, message assignment and
    /// the calls the clustered topologies make on these. A layer over another cache hands them to
    /// the cache beneath; the cache that keeps the items answers them itself.
    /// </summary>
    public abstract partial class CacheBase
    {
        // key -> the handles the item is open with as a stream, and whether the one handle is a writer's
        private readonly Dictionary<string, KeyValuePair<StreamModes, HashSet<string>>> _openStreams = new Dictionary<string, KeyValuePair<StreamModes, HashSet<string>>>(StringComparer.Ordinal);

        #region Key notifications

        /// <summary>Adds a client's update and remove callbacks to the item; a key not in the cache gets none.</summary>
        public virtual void RegisterKeyNotification(string key, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            if (InternalCache != null)
            {
                InternalCache.RegisterKeyNotification(key, updateCallback, removeCallback, operationContext);
                return;
            }
            CacheEntry entry = Get(key, operationContext);
            if (entry != null)
                lock (entry) entry.AddCallbackInfo(updateCallback, removeCallback);
        }

        public virtual void RegisterKeyNotification(string[] keys, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            foreach (string key in keys)
                RegisterKeyNotification(key, updateCallback, removeCallback, operationContext);
        }

        public virtual void UnregisterKeyNotification(string key, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            if (InternalCache != null)
            {
                InternalCache.UnregisterKeyNotification(key, updateCallback, removeCallback, operationContext);
                return;
            }
            CacheEntry entry = Get(key, operationContext);
            if (entry != null)
                lock (entry) entry.RemoveCallbackInfo(updateCallback, removeCallback);
        }

        public virtual void UnregisterKeyNotification(string[] keys, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            foreach (string key in keys)
                UnregisterKeyNotification(key, updateCallback, removeCallback, operationContext);
        }

        /// <summary>Registers, on this cache, callbacks another member sent here: [key or keys, update callback, remove callback, context].</summary>
        public virtual object handleRegisterKeyNotification(object operand)
        {
            object[] parameters = (object[])operand;
            if (parameters[0] is string[])
                RegisterKeyNotification((string[])parameters[0], parameters[1] as CallbackInfo, parameters[2] as CallbackInfo, parameters[3] as OperationContext);
            else
                RegisterKeyNotification((string)parameters[0], parameters[1] as CallbackInfo, parameters[2] as CallbackInfo, parameters[3] as OperationContext);
            return null;
        }

        public virtual object handleUnregisterKeyNotification(object operand)
        {
            object[] parameters = (object[])operand;
            if (parameters[0] is string[])
                UnregisterKeyNotification((string[])parameters[0], parameters[1] as CallbackInfo, parameters[2] as CallbackInfo, parameters[3] as OperationContext);
            else
                UnregisterKeyNotification((string)parameters[0], parameters[1] as CallbackInfo, parameters[2] as CallbackInfo, parameters[3] as OperationContext);
            return null;
        }

        #endregion

        #region Pull notifications

        /// <summary>The keys changed since the client last polled; the store that keeps the items tracks no changes for polling clients, so the call fails there.</summary>
        public virtual PollingResult Poll(OperationContext operationContext)
        {
            return PollingCache.Poll(operationContext);
        }

        public virtual void RegisterPollingNotification(short callbackId, OperationContext operationContext)
        {
            PollingCache.RegisterPollingNotification(callbackId, operationContext);
        }

        /// <summary>Polls this cache for a member: [context].</summary>
        public virtual PollingResult handlePoll(object operand)
        {
            return Poll(((object[])operand)[0] as OperationContext);
        }

        /// <summary>Registers a polling client for a member: [callback id, context].</summary>
        public virtual object handleRegisterPollingNotification(object operand)
        {
            object[] parameters = (object[])operand;
            RegisterPollingNotification((short)parameters[0], parameters[1] as OperationContext);
            return null;
        }

        private CacheBase PollingCache
        {
            get
            {
                if (InternalCache == null)
                    throw new OperationFailedException("Cache '" + Name + "' keeps no changes for polling clients.");
                return InternalCache;
            }
        }

        #endregion

        #region Streams

        /// <summary>
        /// Opens the item as a stream under <paramref name="lockHandle"/>: any number of readers, or
        /// one writer. A writer of a key not in the cache adds it, empty, with the hints given.
        /// Returns whether the handle got the item.
        /// </summary>
        public virtual bool OpenStream(string key, string lockHandle, StreamModes mode, string group, string subGroup, ExpirationHint hint, EvictionHint evictionHint, OperationContext operationContext)
        {
            if (InternalCache != null)
                return InternalCache.OpenStream(key, lockHandle, mode, group, subGroup, hint, evictionHint, operationContext);

            lock (_openStreams)
            {
                KeyValuePair<StreamModes, HashSet<string>> open;
                if (_openStreams.TryGetValue(key, out open) && (mode == StreamModes.Write || open.Key == StreamModes.Write))
                    return false;

                if (StreamBytes(key, operationContext) == null)
                {
                    if (mode == StreamModes.Read)
                        throw new StreamException("The item '" + key + "' does not exist.");
                    CacheEntry entry = new CacheEntry();
                    entry.Value = new byte[0];
                    entry.ExpirationHint = hint;
                    Add(key, entry, true, operationContext);
                }

                if (open.Value == null)
                    _openStreams[key] = open = new KeyValuePair<StreamModes, HashSet<string>>(mode, new HashSet<string>(StringComparer.Ordinal));
                open.Value.Add(lockHandle);
                return true;
            }
        }

        public virtual void CloseStream(string key, string lockHandle, OperationContext operationContext)
        {
            if (InternalCache != null)
            {
                InternalCache.CloseStream(key, lockHandle, operationContext);
                return;
            }
            lock (_openStreams)
            {
                OpenStreamHandle(key, lockHandle, false).Value.Remove(lockHandle);
                if (_openStreams[key].Value.Count == 0)
                    _openStreams.Remove(key);
            }
        }

        /// <summary>Reads at most <paramref name="length"/> bytes from <paramref name="offset"/>; returns how many it read.</summary>
        public virtual int ReadFromStream(ref VirtualArray vBuffer, string key, string lockHandle, int offset, int length, OperationContext operationContext)
        {
            if (InternalCache != null)
                return InternalCache.ReadFromStream(ref vBuffer, key, lockHandle, offset, length, operationContext);

            lock (_openStreams)
            {
                OpenStreamHandle(key, lockHandle, false);
                byte[] bytes = ExistingStreamBytes(key, operationContext);
                int count = Math.Max(0, Math.Min(length, bytes.Length - offset));
                byte[] read = new byte[count];
                if (count > 0)
                    Buffer.BlockCopy(bytes, offset, read, 0, count);
                vBuffer = new VirtualArray(read);
                return count;
            }
        }

        /// <summary>Writes <paramref name="length"/> bytes of the buffer, from <paramref name="srcOffset"/>, at <paramref name="dstOffset"/> of the item, which grows as needed.</summary>
        public virtual void WriteToStream(string key, string lockHandle, VirtualArray vBuffer, int srcOffset, int dstOffset, int length, OperationContext operationContext)
        {
            if (InternalCache != null)
            {
                InternalCache.WriteToStream(key, lockHandle, vBuffer, srcOffset, dstOffset, length, operationContext);
                return;
            }
            lock (_openStreams)
            {
                OpenStreamHandle(key, lockHandle, true);
                CacheEntry entry = Get(key, operationContext);
                byte[] bytes = ExistingStreamBytes(key, operationContext);
                lock (entry)
                {
                    if (dstOffset + length > bytes.Length)
                    {
                        byte[] grown = new byte[dstOffset + length];
                        Buffer.BlockCopy(bytes, 0, grown, 0, bytes.Length);
                        entry.Value = bytes = grown;
                    }
                    Buffer.BlockCopy(vBuffer.BaseArray, srcOffset, bytes, dstOffset, length);
                }
            }
        }

        public virtual long GetStreamLength(string key, string lockHandle, OperationContext operationContext)
        {
            if (InternalCache != null)
                return InternalCache.GetStreamLength(key, lockHandle, operationContext);
            lock (_openStreams)
            {
                OpenStreamHandle(key, lockHandle, false);
                return ExistingStreamBytes(key, operationContext).Length;
            }
        }

        private KeyValuePair<StreamModes, HashSet<string>> OpenStreamHandle(string key, string lockHandle, bool toWrite)
        {
            KeyValuePair<StreamModes, HashSet<string>> open;
            if (!_openStreams.TryGetValue(key, out open) || !open.Value.Contains(lockHandle))
                throw new StreamException("The item '" + key + "' is not open as a stream with this handle.");
            if (toWrite && open.Key != StreamModes.Write)
                throw new StreamException("The item '" + key + "' is open for reading only.");
            return open;
        }

        private byte[] ExistingStreamBytes(string key, OperationContext operationContext)
        {
            byte[] bytes = StreamBytes(key, operationContext);
            if (bytes == null)
                throw new StreamException("The item '" + key + "' does not exist.");
            return bytes;
        }

        /// <summary>The item's bytes; null when the key is not in the cache; an item that holds no bytes is no stream.</summary>
        private byte[] StreamBytes(string key, OperationContext operationContext)
        {
            CacheEntry entry = Get(key, operationContext);
            if (entry == null)
                return null;
            byte[] bytes = entry.Value as byte[];
            if (bytes == null)
                throw new StreamException("The item '" + key + "' is not a stream.");
            return bytes;
        }

        #endregion

        #region Continuous queries

        /// <summary>Registers a client's continuous query and returns the id the cache knows it by.</summary>
        public virtual string RegisterCQ(string query, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            return IndexedCache.RegisterCQ(query, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
        }

        public virtual void UnRegisterCQ(string serverUniqueId, string clientUniqueId, string clientId)
        {
            IndexedCache.UnRegisterCQ(serverUniqueId, clientUniqueId, clientId);
        }

        /// <summary>Starts watching the query's result set on this cache's query indexes.</summary>
        public virtual void RegisterCQ(ContinuousQuery query, OperationContext operationContext)
        {
            IndexedCache.RegisterCQ(query, operationContext);
        }

        public virtual void UnRegisterCQ(string queryId)
        {
            IndexedCache.UnRegisterCQ(queryId);
        }

        /// <summary>Runs a query already watched, known by its id.</summary>
        public virtual QueryResultSet SearchCQ(string queryId, OperationContext operationContext)
        {
            return IndexedCache.SearchCQ(queryId, operationContext);
        }

        /// <summary>Runs the query and starts watching its result set.</summary>
        public virtual QueryResultSet SearchCQ(ContinuousQuery query, OperationContext operationContext)
        {
            return IndexedCache.SearchCQ(query, operationContext);
        }

        public virtual QueryResultSet SearchEntriesCQ(string queryId, OperationContext operationContext)
        {
            return IndexedCache.SearchEntriesCQ(queryId, operationContext);
        }

        public virtual QueryResultSet SearchEntriesCQ(ContinuousQuery query, OperationContext operationContext)
        {
            return IndexedCache.SearchEntriesCQ(query, operationContext);
        }

        #endregion

        #region Messages

        /// <summary>
        /// Hands a stored message to the subscription's client as well (AddSubscription), or takes it
        /// back from the client (RemoveSubscription); false when nothing changed.
        /// </summary>
        public virtual bool AssignmentOperation(MessageInfo messageInfo, SubscriptionInfo subscriptionInfo, TopicOperationType type, OperationContext context)
        {
            if (InternalCache != null)
                return InternalCache.AssignmentOperation(messageInfo, subscriptionInfo, type, context);
            return Topics.Assign(messageInfo.Topic, messageInfo.MessageId, subscriptionInfo, type == TopicOperationType.RemoveSubscription);
        }

        public virtual void RemoveMessages(IList<MessageInfo> messagesTobeRemoved, MessageRemovedReason reason, OperationContext context)
        {
            if (InternalCache != null)
                InternalCache.RemoveMessages(messagesTobeRemoved, reason, context);
            else
                Topics.RemoveMessages(messagesTobeRemoved);
        }

        /// <summary>The messages of the topic that clients still have to acknowledge.</summary>
        public virtual long GetMessageCount(string topicName)
        {
            return InternalCache != null ? InternalCache.GetMessageCount(topicName) : Topics.MessageCount(topicName);
        }

        /// <summary>The topic's messages in this member's own store.</summary>
        protected virtual long Local_MessageCount(string topicName)
        {
            return InternalCache.GetMessageCount(topicName);
        }

        #endregion

        /// <summary>Applies settings changed while the cache runs; a layer over another hands them on.</summary>
        public virtual void ApplyHotConfiguration(HotConfig hotConfig)
        {
            InternalCache?.ApplyHotConfiguration(hotConfig);
        }

        /// <summary>
        /// Clears the cache, as a bridge target does when it hands over; a clear that would also be
        /// written to the data source fails, since the cache writes no clear there.
        /// </summary>
        public virtual void Clear(Notifications notification, DataSourceUpdateOptions updateOptions, string taskId, OperationContext operationContext)
        {
            if (updateOptions != DataSourceUpdateOptions.None)
                throw new OperationFailedException("Cache '" + Name + "' writes no clear to its data source.");
            Clear(operationContext);
        }

        /// <summary>Writes the state of the data-source writes queued behind the cache to its log; a layer over another hands it on.</summary>
        public virtual void LogBackingSource()
        {
            InternalCache?.LogBackingSource();
        }

        /// <summary>Whether this member sends the cache's writes to the bridge: a cache kept by one member does when it has a bridge.</summary>
        internal virtual bool ReplicateToBridge
        {
            get { return Context.BridgeReplicator != null; }
        }

        /// <summary>Makes the cache the active one of its bridge, or its passive target; a layer over another hands it on.</summary>
        public virtual void MakeBridgeTargetCacheActive(bool makeActive)
        {
            InternalCache?.MakeBridgeTargetCacheActive(makeActive);
        }

        /// <summary>Counters of this member's replica; a cache with no replica has none to read, and reads 0.</summary>
        public virtual double GetReplicaCounters(string counterName)
        {
            return 0;
        }

        public virtual double GetPersistenceReplicaCounters(string counterName)
        {
            return 0;
        }

        /// <summary>Tells the other members that a caching module moves the buckets; a cache kept by one member has none to tell.</summary>
        internal virtual void AnnounceModuleStateTransfer(ArrayList lockedBuckets, string moduleName)
        {
        }

        /// <summary>Locks a caching module's buckets at the member that owns them; a cache kept by one member has no other to ask, and gets no reply.</summary>
        internal virtual Hashtable LockModuleBuckets(ArrayList buckets, string moduleName)
        {
            return null;
        }
    }
}
