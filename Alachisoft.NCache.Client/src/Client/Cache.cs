/*
 * Client handle for one named cache on the service. Every command is built here and sent through
 * Send on the single connection, whose events feed the messaging service. With a client cache
 * attached, Add, Insert, Get, GetCacheItem and Remove work through it, serializing into a binary
 * object and tying each local copy to the key with a sync dependency. Count, Contains, locks and
 * the tool calls always reach the server, and Clear clears both. The internal region holds the
 * calls the client cache makes back to the server, and these reuse the same Store and KeyCommand
 * builders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.Events;
using Alachisoft.NCache.Client.DataTypes;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataSource;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client
{
    /// <summary>
    /// A cache on the service, reached over one connection to its client port; opened with a
    /// client cache, items are read and written through that local cache in front of it.
    /// </summary>
    public sealed class Cache : ICache, Core.IToolCache
    {
        /// <summary>
        /// Sentinel for no absolute expiration. Store and LocalExpiration compare against it, so
        /// only a different date sets one.
        /// </summary>
        public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;

        /// <summary>
        /// A zero span means no sliding expiration. A nonzero span is used only when no absolute
        /// date is set.
        /// </summary>
        public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

        private readonly Connection _connection;
        private readonly MessagingService _messagingService;
        private readonly DataTypeManager _dataTypeManager;
        /// <summary>
        /// This field is not readonly because Dispose sets it to null, after which every operation
        /// takes the server path.
        /// </summary>
        private Caching.Cache _clientCache;

        private readonly string _storeType;

        internal Cache(string name, Connection connection, string clientId, string storeType = null)
        {
            Name = name;
            _storeType = storeType;
            _connection = connection;
            _messagingService = new MessagingService(this);
            _dataTypeManager = new DataTypeManager(this);
            _connection.EventReceived += _messagingService.OnEvent;
            CacheImpl = new CacheImplBase(clientId);
        }

        internal string Name { get; }

        /// <summary>The cache's name on the service.</summary>
        public string CacheId
        {
            get { return Name; }
        }

        public CacheImplBase CacheImpl { get; }

        internal bool IsConnected
        {
            // Only reflects whether the connection is closed; no round trip is made.
            get { return !_connection.IsClosed; }
        }

        /// <summary>
        /// Whether values are turned into objects and back here; when false they travel as the
        /// bytes and flags they are stored as (a client cache's copies).
        /// </summary>
        public bool InternalSerializationEnabled { get; set; } = true;

        /// <summary>The local client cache reads and writes go through; null when there is none.</summary>
        public Caching.Cache ClientCache
        {
            get { return _clientCache; }
            internal set { _clientCache = value; }
        }

        public long Count
        {
            // Always asks the server, even with a client cache attached.
            get { return Send(new Command { type = Command.Type.COUNT }).value.count; }
        }

        public IDataTypeManager DataTypeManager
        {
            get { return _dataTypeManager; }
        }

        public IMessagingService MessagingService
        {
            get { return _messagingService; }
        }

        internal MessagingService Messaging
        {
            get { return _messagingService; }
        }

        public void Add(string key, object value)
        {
            Add(key, new CacheItem(value));
        }

        public void Add(string key, CacheItem item)
        {
            // With a client cache the item goes only to it: the serialized value, its flag and a
            // sync dependency on the key. No command is sent from this method.
            if (_clientCache != null)
            {
                byte flag;
                object value = Local(key, item, out flag);
                // Local has already thrown on a null value, so the fallback to Value.GetType
                // cannot meet null here. The type name prefers the item's ObjectType.
                _clientCache.Add(key, value, LocalExpiration(item), SyncDependency(key), null, null, null, null, new BitSet(flag), null, null, NewContext(), null, item.ObjectType ?? item.Value.GetType().FullName, null);
                return;
            }
            Send(Store(Command.Type.ADD, key, item));
        }

        public void Insert(string key, object value)
        {
            Insert(key, new CacheItem(value));
        }

        public void Insert(string key, CacheItem item)
        {
            if (_clientCache != null)
            {
                byte flag;
                object value = Local(key, item, out flag);
                // Insert takes the same path as Add, also with locking ignored.
                _clientCache.Insert(key, value, LocalExpiration(item), SyncDependency(key), null, null, null, null, new BitSet(flag), null, 0,
                    LockAccessType.IGNORE_LOCK, null, null, NewContext(), null, item.ObjectType ?? item.Value.GetType().FullName);
                return;
            }
            Send(Store(Command.Type.INSERT, key, item));
        }

        public T Get<T>(string key)
        {
            return Get<T>(key, null);
        }

        public T Get<T>(string key, ReadThruOptions readThruOptions)
        {
            if (_clientCache != null)
            {
                // The local entry's value is a UserBinaryObject whose byte chunks and flag are
                // deserialized the same way as a server reply.
                CompressedValueEntry entry = LocalGet(key, readThruOptions);
                // A miss returns default(T), so for a value type a missing key and a stored zero
                // look alike.
                if (entry == null) return default(T);
                return ValueSerializer.Deserialize<T>(((UserBinaryObject)entry.Value).DataList, entry.Flag.Data, Name);
            }
            Command get = KeyCommand(Command.Type.GET, key);
            // Read-through options travel in the key command as mode and provider name; without
            // them those fields stay unset.
            if (readThruOptions != null)
            {
                get.keyCommand.readMode = (int)readThruOptions.Mode;
                get.keyCommand.providerName = readThruOptions.ProviderName;
            }
            ValueResponse value = Send(get).value;
            // As on the local path, a miss gives default(T).
            if (!value.found) return default(T);
            return ValueSerializer.Deserialize<T>(value.data, value.flag, Name);
        }

        public CacheItem GetCacheItem(string key)
        {
            if (_clientCache != null)
            {
                CompressedValueEntry entry = LocalGet(key, null);
                return entry == null ? null : new CacheItem(ValueSerializer.Deserialize<object>(((UserBinaryObject)entry.Value).DataList, entry.Flag.Data, Name));
            }
            // The tools command is used here because its reply carries cacheItemInfo with the
            // entry type.
            Response response = Send(new Command { toolsCommand = new ToolsCommand { type = ToolsCommand.Type.GET_CACHE_ITEM, key = key } });
            if (!response.value.found) return null;
            EntryType entryType = (EntryType)response.cacheItemInfo.entryType;
            // For a data structure the item holds a handle to it instead of deserialized bytes.
            // DataType returns null for plain data, which then falls back to deserializing.
            return new CacheItem(DataType(key, entryType) ?? ValueSerializer.Deserialize<object>(response.value.data, response.value.flag, Name)) { EntryType = entryType };
        }

        /// <summary>The handle of the data structure the key holds; null for plain data.</summary>
        private object DataType(string key, EntryType entryType)
        {
            switch (entryType)
            {
                case EntryType.List: return new DataTypes.Collections.DistributedList<object>(this, key);
                case EntryType.Queue: return new DataTypes.Collections.DistributedQueue<object>(this, key);
                case EntryType.Set: return new DataTypes.Collections.DistributedHashSet<object>(this, key);
                // Dictionary handles use string keys and object values; every other kind uses
                // object elements.
                case EntryType.Dictionary: return new DataTypes.Collections.DistributedDictionary<string, object>(this, key);
                case EntryType.Counter: return new DataTypes.Counter.Counter(this, key);
            }
            return null;
        }

        public void Remove(string key)
        {
            if (_clientCache != null)
            {
                // Checked here because the client cache path bypasses KeyCommand, which performs
                // the same check on the server path.
                if (key == null) throw new ArgumentNullException("key");
                _clientCache.Remove(key, new BitSet(), null, null, 0, LockAccessType.IGNORE_LOCK, null, NewContext());
                return;
            }
            Send(KeyCommand(Command.Type.REMOVE, key));
        }

        public bool Contains(string key)
        {
            // Always a server round trip, even when the client cache holds the key.
            return Send(KeyCommand(Command.Type.CONTAINS, key)).value.found;
        }

        public void Clear()
        {
            // The server is cleared first. The client cache is cleared only if that Send returns
            // without throwing.
            Send(new Command { type = Command.Type.CLEAR });
            if (_clientCache != null)
                _clientCache.Clear(new BitSet(), null, NewContext());
        }

        public string GetStoreType()
        {
            return _storeType;
        }

        /// <summary>How this client serializes values (its compact binary form).</summary>
        public Common.Enum.SerializationFormat SerializationFormat
        {
            get { return Common.Enum.SerializationFormat.Binary; }
        }

        public IEnumerator GetEnumerator()
        {
            // All keys come back in one reply. Values are not fetched until the enumerator's Value
            // is read.
            Response keys = Send(new Command { toolsCommand = new ToolsCommand { type = ToolsCommand.Type.GET_KEYS } });
            return new KeyEnumerator(this, keys.keys);
        }

        public CacheItem GetInternalCacheItem(string key)
        {
            Response response = Send(new Command { toolsCommand = new ToolsCommand { type = ToolsCommand.Type.GET_CACHE_ITEM, key = key } });
            if (!response.value.found) return null;
            CacheItemInfo info = response.cacheItemInfo;
            // Unlike GetCacheItem, the value stays as the joined stored bytes, and the flag byte
            // is kept as the item's FlagMap.
            CacheItem item = new CacheItem
            {
                GetSerializedValue = ValueSerializer.Join(response.value.data),
                FlagMap = new BitSet((byte)response.value.flag),
                Version = new CacheItemVersion(response.value.version),
                EntryType = (EntryType)info.entryType,
                ObjectType = info.typeName,
                Group = info.group,
                SubGroup = info.subGroup
            };
            // Expiration arrives as UTC ticks and becomes the time left from now. For example, a
            // date 10 minutes ahead gives a 10-minute Absolute expiration, and a date already past
            // gives a negative span. Absolute wins over sliding; with neither set, Expiration is
            // left as it was.
            if (info.absExpiration != 0)
                item.Expiration = new Expiration(ExpirationType.Absolute, new DateTime(info.absExpiration, DateTimeKind.Utc) - DateTime.UtcNow);
            else if (info.sldExpiration != 0)
                item.Expiration = new Expiration(ExpirationType.Sliding, new TimeSpan(info.sldExpiration));
            return item;
        }

        /// <summary>The keys the service listed, each with its value read when asked for.</summary>
        private sealed class KeyEnumerator : IDictionaryEnumerator
        {
            private readonly Cache _cache;
            private readonly List<string> _keys;
            /// <summary>
            /// -1 is before the first key, so MoveNext must be called before Key or Value.
            /// </summary>
            private int _index = -1;

            public KeyEnumerator(Cache cache, List<string> keys)
            {
                _cache = cache;
                _keys = keys;
            }

            public object Key
            {
                get { return _keys[_index]; }
            }

            public object Value
            {
                // Each read of Value, and so of Entry or Current, fetches the value again through
                // Get. A key removed after listing therefore yields null.
                get { return _cache.Get<object>(_keys[_index]); }
            }

            public DictionaryEntry Entry
            {
                get { return new DictionaryEntry(Key, Value); }
            }

            public object Current
            {
                get { return Entry; }
            }

            public bool MoveNext()
            {
                // The pre-increment moves the first call to index 0. It returns false once the
                // index reaches the key count, after which Key would throw.
                return ++_index < _keys.Count;
            }

            public void Reset()
            {
                _index = -1;
            }
        }

        public void Dispose()
        {
            if (_clientCache != null)
            {
                _clientCache.Dispose();
                // Nulling the field sends any later call down the server path instead of to the
                // disposed client cache.
                _clientCache = null;
            }
            _connection.Dispose();
        }

        #region The client cache's calls to the cache behind it

        /// <summary>The item of the key with its version and flags; null when the key holds nothing.</summary>
        internal CacheItem GetCacheItemInternal(string key, string group, string subGroup, ref CacheItemVersion version, LockAccessType accessType,
            TimeSpan lockTimeout, ref LockHandle lockHandle, ReadThruOptions readThruOptions, bool isClientCacheCall)
        {
            // group and subGroup are only copied onto the returned item, and the lock arguments
            // are not put into the command.
            Command get = KeyCommand(Command.Type.GET, key);
            if (readThruOptions != null)
            {
                get.keyCommand.readMode = (int)readThruOptions.Mode;
                get.keyCommand.providerName = readThruOptions.ProviderName;
            }
            ValueResponse value = Send(get).value;
            if (!value.found) return null;

            // version is set only on a hit; on a miss the caller's value stays as it was.
            version = new CacheItemVersion(value.version);
            CacheItem item = new CacheItem
            {
                Value = InternalSerializationEnabled ? ValueSerializer.Deserialize<object>(value.data, value.flag, Name) : ValueSerializer.Join(value.data),
                FlagMap = new BitSet((byte)value.flag),
                Version = version,
                Group = group,
                SubGroup = subGroup
            };
            // Size is the total byte count of the chunks; for example, chunks of 100 and 50 bytes
            // give 150.
            foreach (byte[] chunk in value.data) item.Size += chunk.Length;
            return item;
        }

        internal IDictionary<string, CacheItem> GetCacheItemBulk(ICollection<string> keys, ReadThruOptions readThruOptions)
        {
            Dictionary<string, CacheItem> items = new Dictionary<string, CacheItem>();
            // One GET is sent per key, in order. Keys not found are left out of the result rather
            // than mapped to null.
            foreach (string key in keys)
            {
                CacheItemVersion version = null;
                LockHandle lockHandle = null;
                CacheItem item = GetCacheItemInternal(key, null, null, ref version, LockAccessType.IGNORE_LOCK, TimeSpan.Zero, ref lockHandle, readThruOptions, true);
                if (item != null) items[key] = item;
            }
            return items;
        }

        /// <summary>Calls <paramref name="updated"/> or <paramref name="removed"/> when another client changes or removes the item.</summary>
        internal void RegisterKeyNotificationCallback(string key, CacheItemUpdatedCallback updated, CacheItemRemovedCallback removed, bool notifyOnItemExpiration, CallbackType callbackType)
        {
            // Any event other than a removal is reported as an update. The removed callback gets
            // no value and always the Removed reason.
            CacheDataNotificationCallback callback = delegate (string changedKey, CacheEventArg args)
            {
                if (args.EventType == EventType.ItemRemoved)
                    removed?.Invoke(changedKey, null, CacheItemRemovedReason.Removed);
                else
                    updated?.Invoke(changedKey);
            };
            // Only the kinds that have a callback are requested, so with both callbacks null the
            // mask is 0.
            EventType eventType = (updated != null ? EventType.ItemUpdated : 0) | (removed != null ? EventType.ItemRemoved : 0);
            _messagingService.RegisterCacheNotification(key, callback, eventType);
        }

        internal void RegisterKeyNotificationCallback(string[] keys, CacheItemUpdatedCallback updated, CacheItemRemovedCallback removed, bool notifyOnItemExpiration, CallbackType callbackType)
        {
            // Each key is registered separately with the same callbacks.
            foreach (string key in keys)
                RegisterKeyNotificationCallback(key, updated, removed, notifyOnItemExpiration, callbackType);
        }

        /// <summary>Locks the item for <paramref name="lockTimeout"/>; false when it does not exist or another holds it (then the handle is the holder's).</summary>
        public bool Lock(string key, TimeSpan lockTimeout, out LockHandle lockHandle)
        {
            // The timeout travels as a tick count.
            Command command = new Command { type = Command.Type.LOCK, lockCommand = new LockCommand { key = key, lockTimeout = lockTimeout.Ticks } };
            LockResponse response = Send(command).lockResponse;
            // The lock date arrives as UTC ticks.
            lockHandle = new LockHandle(response.lockId, new DateTime(response.lockDate, DateTimeKind.Utc));
            return response.locked;
        }

        /// <summary>Whether another than the handle's holder locks the item; then the handle becomes the holder's.</summary>
        public bool IsLocked(string key, ref LockHandle lockHandle)
        {
            Command command = new Command { type = Command.Type.IS_LOCKED, lockCommand = new LockCommand { key = key, lockId = lockHandle?.LockId } };
            LockResponse response = Send(command).lockResponse;
            // When the reply says not locked, the caller's handle is left as it was.
            if (response.locked)
                lockHandle = new LockHandle(response.lockId, new DateTime(response.lockDate, DateTimeKind.Utc));
            return response.locked;
        }

        /// <returns>The version the server gave the added item, boxed.</returns>
        internal object AddOperation(string key, object value, CacheDependency dependency, CacheSyncDependency syncDependency, DateTime absoluteExpiration,
            TimeSpan slidingExpiration, CacheItemPriority priority, WriteMode writeMode, CacheItemRemovedCallback onRemoveCallback,
            CacheItemUpdatedCallback onUpdateCallback, Delegate onDsItemAddedCallback, EventTypeInternal eventTypeInternal, bool isResyncExpiredItems,
            string group, string subGroup, Tag[] tags, string providerName, string resyncProviderName, NamedTagsDictionary namedTags,
            CacheItemUpdatedCallback itemUpdatedCallback, CacheItemRemovedCallback itemRemovedCallback, EventDataFilter updateDataFilter,
            EventDataFilter removeDataFilter, ref long lockCookie, bool isClientCacheCall, string clientId, short updateCallbackId,
            short removeCallbackId, short dsItemAddedCallbackId)
        {
            // The command carries key, value and the two expirations, with no lock command or
            // item. Store therefore serializes the value unless it is a client-cache item, or raw
            // bytes with serialization off. The reply's version is returned boxed.
            return Send(Store(Command.Type.ADD, key, value, absoluteExpiration, slidingExpiration, null, null)).value.version;
        }

        internal CacheItemVersion InsertOperation(string key, object value, CacheDependency dependency, CacheSyncDependency syncDependency, DateTime absoluteExpiration,
            TimeSpan slidingExpiration, CacheItemPriority priority, WriteMode writeMode, CacheItemRemovedCallback onRemoveCallback,
            CacheItemUpdatedCallback onUpdateCallback, Delegate onDsItemUpdatedCallback, EventTypeInternal eventTypeInternal, bool isResyncExpiredItems,
            string group, string subGroup, LockHandle lockHandle, CacheItemVersion version, LockAccessType accessType, Tag[] tags, string providerName,
            string resyncProviderName, NamedTagsDictionary namedTags, CacheItemUpdatedCallback itemUpdatedCallback, CacheItemRemovedCallback itemRemovedCallback,
            EventDataFilter updateDataFilter, EventDataFilter removeDataFilter, ref long lockCookie, bool isClientCacheCall, string clientId,
            short updateCallbackId, short removeCallbackId, short dsItemUpdatedCallbackId)
        {
            // The handle, version and access type travel with the insert in one lock command.
            LockCommand lockCommand = Lock(key, lockHandle, version, accessType);
            return new CacheItemVersion(Send(Store(Command.Type.INSERT, key, value, absoluteExpiration, slidingExpiration, lockCommand, null)).value.version);
        }

        internal void DeleteInternal(string key, WriteMode writeMode, Delegate onDataSourceModified, EventTypeInternal eventType, LockHandle lockHandle,
            CacheItemVersion version, LockAccessType accessType, string providerName)
        {
            Command remove = KeyCommand(Command.Type.REMOVE, key);
            // The same lock command built for inserts travels with the remove.
            remove.lockCommand = Lock(key, lockHandle, version, accessType);
            Send(remove);
        }

        /// <returns>The keys that failed, each with its exception; <paramref name="versions"/> holds the version of each added key.</returns>
        internal IDictionary AddBulkOperation(IDictionary<string, CacheItem> items, WriteMode writeMode, Delegate onDataSourceModified, EventTypeInternal eventType,
            string providerName, ref long[] itemVersions, bool isClientCacheCall, string clientId, short updateCallbackId, short removeCallbackId,
            short dsCallbackId, EventDataFilter updateDataFilter, EventDataFilter removeDataFilter, bool isInternal, out IDictionary versions, CallbackType callbackType)
        {
            return StoreBulk(Command.Type.ADD, items, ref itemVersions, out versions);
        }

        internal IDictionary InsertBulkOperation(IDictionary<string, CacheItem> items, WriteMode writeMode, Delegate onDataSourceModified, EventTypeInternal eventType,
            string providerName, ref long[] itemVersions, bool isClientCacheCall, string clientId, short updateCallbackId, short removeCallbackId,
            short dsCallbackId, EventDataFilter updateDataFilter, EventDataFilter removeDataFilter, bool isInternal, out IDictionary versions, CallbackType callbackType)
        {
            return StoreBulk(Command.Type.INSERT, items, ref itemVersions, out versions);
        }

        internal void RemoveBulk(string[] keys, WriteThruOptions writeThruOptions)
        {
            // One REMOVE is sent per key. The first failing Send throws and leaves the remaining
            // keys unremoved.
            foreach (string key in keys)
                Send(KeyCommand(Command.Type.REMOVE, key));
        }

        private IDictionary StoreBulk(Command.Type type, IDictionary<string, CacheItem> items, ref long[] itemVersions, out IDictionary versions)
        {
            // Failures are caught per key, so one bad item does not stop the rest; each failed key
            // maps to its exception.
            Hashtable failed = new Hashtable();
            versions = new Hashtable();
            // i walks in step with the dictionary's enumeration. itemVersions must therefore have
            // at least items.Count slots, and slot i belongs to the i-th key enumerated. A failed
            // key leaves its slot unchanged.
            int i = 0;
            foreach (KeyValuePair<string, CacheItem> pair in items)
            {
                try
                {
                    CacheItem item = pair.Value;
                    // The item itself is passed as well, so its flags, type name and dependency
                    // are sent.
                    ulong version = Send(Store(type, pair.Key, item.Value, item.AbsoluteExpiration, item.SlidingExpiration, null, item)).value.version;
                    versions[pair.Key] = version;
                    itemVersions[i] = (long)version;
                }
                catch (System.Exception e)
                {
                    failed[pair.Key] = e;
                }
                i++;
            }
            return failed;
        }

        private static LockCommand Lock(string key, LockHandle lockHandle, CacheItemVersion version, LockAccessType accessType)
        {
            // A null handle sends no lock id and a lock date of 0, and a null version sends 0.
            return new LockCommand
            {
                key = key,
                lockId = lockHandle?.LockId,
                lockDate = lockHandle != null ? lockHandle.LockDate.Ticks : 0,
                version = version != null ? version.Version : 0,
                accessType = (int)accessType
            };
        }

        #endregion

        internal Response Send(Command command)
        {
            // Every command from this class goes through this single call on the connection.
            return _connection.Send(command);
        }

        /// <summary>An id for a command that carries its request id inside as well.</summary>
        internal long NewRequestId()
        {
            return _connection.NewRequestId();
        }

        private Command Store(Command.Type type, string key, CacheItem item)
        {
            // A null item is rejected here; the Store overload it calls then checks key and value.
            if (item == null) throw new ArgumentNullException("item");
            return Store(type, key, item.Value, item.AbsoluteExpiration, item.SlidingExpiration, null, item);
        }

        /// <summary>
        /// An add or insert of the value. A client cache's value (<see cref="ClientCacheItem"/>, or bytes
        /// when <see cref="InternalSerializationEnabled"/> is off) goes as the bytes and flags it is stored as.
        /// </summary>
        private Command Store(Command.Type type, string key, object value, DateTime absoluteExpiration, TimeSpan slidingExpiration, LockCommand lockCommand, CacheItem item)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (value == null) throw new ArgumentNullException("value");

            byte flag;
            BitSet flagMap = item?.FlagMap;
            // A client cache's item is unwrapped to its inner value, and its own flags replace the
            // item's.
            ClientCacheItem clientCacheItem = value as ClientCacheItem;
            if (clientCacheItem != null)
            {
                value = clientCacheItem.Value;
                flagMap = clientCacheItem.Flags;
            }
            AddCommand add = new AddCommand { key = key };
            // Bytes go out untouched only when all three conditions hold. Otherwise the value is
            // serialized and the serializer supplies the flag; with serialization on, even a
            // byte[] is serialized.
            if (!InternalSerializationEnabled && value is byte[] bytes && flagMap != null)
            {
                add.data.Add(bytes);
                flag = flagMap.Data;
            }
            else
                add.data.Add(ValueSerializer.Serialize(value, Name, out flag));
            add.flag = flag;
            // The type name is taken in this order: the client-cache item's group data type, then
            // the item's ObjectType, then the runtime type of the unwrapped value.
            add.typeName = clientCacheItem?.GroupDataType ?? item?.ObjectType ?? value.GetType().FullName;
            // Absolute wins and is sent as UTC ticks. Sliding is sent only when no absolute date
            // is set, and with neither, both fields stay unset.
            if (absoluteExpiration != NoAbsoluteExpiration)
                add.absExpiration = absoluteExpiration.ToUniversalTime().Ticks;
            else if (slidingExpiration != NoSlidingExpiration)
                add.sldExpiration = slidingExpiration.Ticks;
            if (item?.Dependency != null)
            {
                // The buffer is sized exactly by GetDependencySize and then filled through a span
                // over it.
                byte[] dependency = new byte[DependencyTypesHelper.GetDependencySize(item.Dependency)];
                Span<byte> buffer = dependency;
                DependencyTypesHelper.SerializeDependency(ref buffer, item.Dependency);
                add.dependency = dependency;
            }
            // lockCommand is null for plain adds and inserts.
            return new Command { type = type, addCommand = add, lockCommand = lockCommand };
        }

        private static Command KeyCommand(Command.Type type, string key)
        {
            if (key == null) throw new ArgumentNullException("key");
            return new Command { type = type, keyCommand = new KeyCommand { key = key } };
        }

        private object Local(string key, CacheItem item, out byte flag)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (item == null) throw new ArgumentNullException("item");
            if (item.Value == null) throw new ArgumentNullException("value");
            // The value is serialized once here, and its flag comes out beside it for the caller's
            // BitSet.
            return UserBinaryObject.CreateUserBinaryObject(ValueSerializer.Serialize(item.Value, Name, out flag), null);
        }

        /// <summary>Ties the client cache's copy of the key to the item behind it, as a copy read through is.</summary>
        private CacheSyncDependency SyncDependency(string key)
        {
            // A new dependency is built on every local add and insert, from CacheImpl's pool
            // manager and the credentials held by SyncCache.
            CacheSyncDependency syncDependency = CacheSyncDependency.Create(CacheImpl.PoolManager, Name, key, new SyncCache(Name, null, 0, true), SyncCache.UserName, null);
            syncDependency.Password = SyncCache.Password;
            return syncDependency;
        }

        private ExpirationHint LocalExpiration(CacheItem item)
        {
            // Uses the same precedence as Store: absolute first, in UTC. Null means the local copy
            // gets no expiration from this item.
            if (item.AbsoluteExpiration != NoAbsoluteExpiration)
                return FixedExpiration.Create(_clientCache.Context.FakeObjectPool, item.AbsoluteExpiration.ToUniversalTime());
            if (item.SlidingExpiration != NoSlidingExpiration)
                return IdleExpiration.Create(_clientCache.Context.FakeObjectPool, item.SlidingExpiration);
            return null;
        }

        private CompressedValueEntry LocalGet(string key, ReadThruOptions readThruOptions)
        {
            if (key == null) throw new ArgumentNullException("key");
            // version, lockId and lockDate only fill GetGroup's ref parameters; nothing reads them
            // afterwards.
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.UtcNow;
            // The client cache reads the options from the context and hands them to the cache behind it.
            OperationContext context = NewContext();
            if (readThruOptions != null) context.Add(OperationContextFieldName.ReadthruOptions, readThruOptions);
            // No group or subgroup is given, and locking is ignored with a zero timeout.
            return _clientCache.GetGroup(key, new BitSet(), null, null, ref version, ref lockId, ref lockDate, TimeSpan.Zero,
                LockAccessType.IGNORE_LOCK, null, context);
        }

        private static OperationContext NewContext()
        {
            // A fresh context is made for every call, so the options LocalGet adds never reach
            // another operation.
            return new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
        }
    }
}
