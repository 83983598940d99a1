/*
 * Base of the client's list, queue, set and dictionary wrappers: every operation builds a
 * DataTypes command named after Key, fills in one sub-command, and sends it as a DATA_TYPE command
 * over the owning Cache. Count and Clear are generic collection commands. Items pages through the
 * contents chunk by chunk, and ToItem and FromItem turn values into wire items and back. The
 * notification methods pair a callback id kept by the cache's messaging with a register or
 * unregister command to the server.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Events;
using DataTypesCommand = Alachisoft.NCache.Common.Protobuf.DataTypes;

namespace Alachisoft.NCache.Client.DataTypes
{
    /// <summary>What the data types of a client share: the name, the cache, and the commands they send.</summary>
    internal abstract class DistributedDataType
    {
        protected DistributedDataType(Cache cache, string key, DataTypeManagementCommand.Type type)
        {
            Cache = cache;
            Key = key;
            Type = type;
        }

        internal Cache Cache { get; }

        public string Key { get; }

        /// <summary>
        /// The data type this wrapper was made for; it picks both the collection command's type and
        /// the item type used for notifications.
        /// </summary>
        private DataTypeManagementCommand.Type Type { get; }

        public int Count
        {
            get { return Collection(CollectionCommand.Method.Count).intCollectionResponse.value; }
        }

        public void Clear()
        {
            Collection(CollectionCommand.Method.Clear);
        }

        internal DataTypeResponse Send(DataTypesCommand command)
        {
            return Send(Cache, command);
        }

        internal static DataTypeResponse Send(Cache cache, DataTypesCommand command)
        {
            return cache.Send(new Command { type = Command.Type.DATA_TYPE, dataTypes = command }).dataTypeResponse;
        }

        internal DataTypesCommand NewCommand()
        {
            // A fresh command on each call, carrying a new empty lock info; commands are not
            // reused between calls.
            return new DataTypesCommand { name = Key, lockInfo = new LockInfo() };
        }

        /// <summary>All the items, read chunk by chunk.</summary>
        internal IEnumerable<CollectionItem> Items()
        {
            // The walk starts at index 0 with version 0; each reply supplies the next index and
            // the version to send with it.
            int index = 0;
            int version = 0;
            while (true)
            {
                DataTypesCommand command = NewCommand();
                command.collectionCommand = new CollectionCommand
                {
                    type = Type,
                    method = CollectionCommand.Method.GetChunk,
                    collectionGetChunk = new CollectionGetChunk { index = index, version = version }
                };
                CollectionGetChunkResponse chunk = Send(command).collectionGetChunkResponse;
                // Lazy: a chunk is fetched only when enumeration reaches it, and each new
                // enumeration starts again from index 0.
                foreach (CollectionItem item in chunk.data)
                    yield return item;
                // An empty chunk ends the walk even when isLastChunk is unset, so the loop cannot
                // keep requesting nothing.
                if (chunk.isLastChunk || chunk.data.Count == 0) yield break;
                index = chunk.nextIndex;
                version = chunk.version;
            }
        }

        internal CollectionItem ToItem(object value)
        {
            byte flag;
            CollectionItem item = new CollectionItem();
            // The serializer reports the flag it used, which is stored with the item so FromItem
            // can read the value back the same way.
            item.data.Add(ValueSerializer.Serialize(value, Cache.Name, out flag));
            item.flag = flag;
            return item;
        }

        /// <summary>A value of a data type: read with the flag the client stored it with, or as RESP stores them.</summary>
        internal T FromItem<T>(CollectionItem item)
        {
            // With no stored flag, string, byte[] and object are read as binary and any other type
            // with flag 0; for example, an int with no flag is deserialized with flag 0.
            bool binary = typeof(T) == typeof(string) || typeof(T) == typeof(byte[]) || typeof(T) == typeof(object);
            return ValueSerializer.Deserialize<T>(item.data, item.flag ?? (binary ? ValueSerializer.BinaryFlag : 0), Cache.Name);
        }

        public void RegisterNotification(DataTypeDataNotificationCallback callback, EventType eventType, DataTypeEventDataFilter datafilter)
        {
            // The cache's messaging keeps the callback under a short id, and that id is what the
            // server is told.
            short callbackId = Cache.Messaging.AddCollectionCallback(callback);
            Notification(CollectionNotifRegCommand.RegistrationType.REGISTER, datafilter, eventType, callbackId);
        }

        public void UnRegisterNotification(DataTypeDataNotificationCallback callback, EventType eventType)
        {
            // Every id the messaging held for this callback is unregistered, each with filter
            // None.
            foreach (short callbackId in Cache.Messaging.RemoveCollectionCallback(callback))
                Notification(CollectionNotifRegCommand.RegistrationType.UNREGISTER, DataTypeEventDataFilter.None, eventType, callbackId);
        }

        /// <summary>Registers (or drops) the callback id for each change <paramref name="eventType"/> names; -1 for the others.</summary>
        private void Notification(CollectionNotifRegCommand.RegistrationType regType, DataTypeEventDataFilter datafilter, EventType eventType, short callbackId)
        {
            DataTypesCommand command = NewCommand();
            // For example, eventType ItemAdded | ItemRemoved sends the id as the add and remove
            // callback and -1 as the update callback.
            command.collectionNotificationCommand = new CollectionNotificationCommand
            {
                name = Key,
                collectionNotifRegCommand = new CollectionNotifRegCommand
                {
                    regType = regType,
                    datafilter = (int)datafilter,
                    itemType = ItemType,
                    addCallbackId = (eventType & EventType.ItemAdded) != 0 ? callbackId : -1,
                    updateCallbackId = (eventType & EventType.ItemUpdated) != 0 ? callbackId : -1,
                    removeCallbackId = (eventType & EventType.ItemRemoved) != 0 ? callbackId : -1
                }
            };
            Send(command);
        }

        private CacheItemType.ItemType ItemType
        {
            get
            {
                switch (Type)
                {
                    case DataTypeManagementCommand.Type.List: return CacheItemType.ItemType.LIST;
                    case DataTypeManagementCommand.Type.Queue: return CacheItemType.ItemType.QUEUE;
                    case DataTypeManagementCommand.Type.HashSet: return CacheItemType.ItemType.SET;
                    case DataTypeManagementCommand.Type.Dictionary: return CacheItemType.ItemType.DICTIONARY;
                    // Any type not listed above falls to the default and is reported as COUNTER.
                    default: return CacheItemType.ItemType.COUNTER;
                }
            }
        }

        private DataTypeResponse Collection(CollectionCommand.Method method)
        {
            DataTypesCommand command = NewCommand();
            command.collectionCommand = new CollectionCommand { type = Type, method = method };
            return Send(command);
        }
    }
}
