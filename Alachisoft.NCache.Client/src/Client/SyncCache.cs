/*
 * Lets a client cache follow the cache it copies items from. It registers key notifications that
 * report every update or removal as a change to that key's listener, reads items and their
 * attributes, and runs dataset commands for polling, touching and reference data. All calls go
 * through Cache(), which shares one connection per cache id, server, port and user across
 * instances, and reconnects when the stored one is no longer connected. Dispose drops this
 * instance's key registrations but leaves the shared connection open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Events;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client
{
    /// <summary>
    /// The cache a client cache keeps copies from, reached over this client: the keys registered
    /// here get item-updated and item-removed notifications from the service, and each one is
    /// told to the key's listener as a change.
    /// </summary>
    public class SyncCache : ISyncCache
    {
        /// <summary>The user the client cache reaches the cache behind it as; none when null.</summary>
        public static string UserName { get; set; }

        /// <summary>
        /// Cache() reads this only when the static UserName is the user in effect, that is, when
        /// Initialize gave this instance no user of its own.
        /// </summary>
        public static string Password { get; set; }

        private readonly string _server;
        private readonly int _port;
        /// <summary>
        /// Holds one callback per key, and a later registration of the same key replaces the stored
        /// one. The same lock also guards the credentials that Initialize sets.
        /// </summary>
        private readonly Dictionary<string, CacheDataNotificationCallback> _callbacks = new Dictionary<string, CacheDataNotificationCallback>();
        /// <summary>One connection per cache, server and user, shared by the sync caches of all the items copied from it.</summary>
        private static readonly Dictionary<string, Cache> s_connections = new Dictionary<string, Cache>();

        /// <param name="server">The server of the cache; this machine when null.</param>
        /// <param name="port">Its client port; the default one when 0.</param>
        public SyncCache(string cacheId, string server, int port, bool isInProc)
        {
            CacheId = cacheId;
            _server = server;
            _port = port;
        }

        public string CacheId { get; }

        private string _userName;
        private string _password;

        /// <summary>The user this cache is reached as, instead of <see cref="UserName"/>; the password may be encrypted.</summary>
        public void Initialize(string userName, string password, bool isEncrypted, bool isInProc)
        {
            lock (_callbacks)
            {
                _userName = userName;
                _password = password;
            }
        }

        public void RegisterSyncKeyNotifications(string key, SyncEventListener listener)
        {
            // Both updates and removals are reported as DependencyStatus.Changed. The event type
            // in args is not looked at.
            CacheDataNotificationCallback callback = delegate (string changedKey, CacheEventArg args)
            {
                listener.OnSyncEventFired(changedKey, CacheId, DependencyStatus.Changed);
            };
            // The callback is stored before the service registration, so UnRegister and Dispose
            // can pass back the exact delegate the service knows by its id.
            lock (_callbacks)
                _callbacks[key] = callback;
            Cache().MessagingService.RegisterCacheNotification(key, callback, EventType.ItemUpdated | EventType.ItemRemoved);
        }

        public void UnRegisterSyncKeyNotifications(string key, SyncEventListener listener)
        {
            CacheDataNotificationCallback callback;
            lock (_callbacks)
            {
                // A key never registered here, or already unregistered, is a no-op.
                if (!_callbacks.TryGetValue(key, out callback))
                    return;
                _callbacks.Remove(key);
            }
            Cache().MessagingService.UnRegisterCacheNotification(key, callback, EventType.ItemUpdated | EventType.ItemRemoved);
        }

        /// <summary>Registers this client with the cache's pull notifications of its reference data types.</summary>
        public void RegisterPollNotification(SyncEventListener listener)
        {
            Dataset(DatasetCommand.SubType.REGISTER);
        }

        public IDictionary<string, IList<string>> GetDatasetsKeys(ILogger logger)
        {
            Dictionary<string, IList<string>> keys = new Dictionary<string, IList<string>>();
            foreach (DatasetKeys dataset in Dataset(DatasetCommand.SubType.GET_DATASETS_KEYS).datasets)
                keys[dataset.type] = dataset.keys;
            return keys;
        }

        public PollingResult Poll(bool isNotifiedPoll, int pollId)
        {
            DatasetResponse response = Dataset(DatasetCommand.SubType.POLL, pollId);
            PollingResult result = new PollingResult { FirstPollCall = response.firstPollCall };
            result.AddedKeys.AddRange(response.addedKeys);
            result.UpdatedKeys.AddRange(response.updatedKeys);
            result.RemovedKeys.AddRange(response.removedKeys);
            return result;
        }

        /// <summary>The items of the keys the cache holds, by key, as the tools read them (value bytes, flags, version, expiration, group, type).</summary>
        public IDictionary GetBulk(string[] keys, BitSet flag, bool isInternal)
        {
            Hashtable items = new Hashtable();
            foreach (string key in keys)
            {
                // Each key costs one request. Keys the cache does not hold are left out of the
                // result rather than mapped to null.
                CacheItem item = ((Cache)Cache()).GetInternalCacheItem(key);
                if (item != null)
                    items[key] = item;
            }
            return items;
        }

        public object DataAssignment(object item, ref ulong version, ref BitSet flag, ref DateTime absoluteExpiration, ref TimeSpan slidingExpiration, ref long size,
            ref string group, ref string subGroup, ref Hashtable queryInfo, ref Runtime.Dependencies.CacheDependency cacheDependency, ref Runtime.Caching.ResyncOptions resyncOptions,
            ref Runtime.CacheItemPriority priority, ref string typeName)
        {
            CacheItem cacheItem = item as CacheItem;
            if (cacheItem == null)
                return null;
            // An item with no version reports 0. Ref arguments not assigned below, such as
            // queryInfo and cacheDependency, keep what the caller passed. When item is not a
            // CacheItem, none of them change and null is returned.
            version = cacheItem.Version == null ? 0 : cacheItem.Version.Version;
            flag = cacheItem.FlagMap;
            // An absolute expiration is rebuilt as a deadline from now, so an ExpireAfter of 30 s
            // gives UTC now plus 30 s. A sliding expiration keeps the span as it is.
            if (cacheItem.Expiration != null && cacheItem.Expiration.Type == ExpirationType.Absolute)
                absoluteExpiration = DateTime.UtcNow.Add(cacheItem.Expiration.ExpireAfter);
            else if (cacheItem.Expiration != null && cacheItem.Expiration.Type == ExpirationType.Sliding)
                slidingExpiration = cacheItem.Expiration.ExpireAfter;
            // The size is the byte length of the serialized value, and the same bytes are returned
            // wrapped as a user binary object.
            size = cacheItem.GetSerializedValue.Length;
            group = cacheItem.Group;
            subGroup = cacheItem.SubGroup;
            priority = cacheItem.Priority;
            typeName = cacheItem.ObjectType;
            return Common.Caching.UserBinaryObject.CreateUserBinaryObject(cacheItem.GetSerializedValue);
        }

        public object Get(string key, ref ulong version, ref BitSet flag, ref DateTime absoluteExpiration, ref TimeSpan slidingExpiration, ref long size,
            ref string group, ref string subGroup, ref Hashtable queryInfo, ref Runtime.Dependencies.CacheDependency cacheDependency, ref Runtime.Caching.ResyncOptions resyncOptions,
            ref Runtime.CacheItemPriority priority, ref string typeName)
        {
            // A null item makes DataAssignment return null and leave the ref arguments untouched.
            return DataAssignment(((Cache)Cache()).GetInternalCacheItem(key), ref version, ref flag, ref absoluteExpiration, ref slidingExpiration, ref size,
                ref group, ref subGroup, ref queryInfo, ref cacheDependency, ref resyncOptions, ref priority, ref typeName);
        }

        public RefDatasets GetClientRefDatasets()
        {
            DatasetResponse response = Dataset(DatasetCommand.SubType.GET_REF_DATASETS);
            // When there are no reference datasets the result is null rather than a disabled
            // object. Otherwise each reference type becomes a dataset with only its type name set.
            if (!response.hasRefDatasets)
                return null;
            List<RefDataset> datasets = new List<RefDataset>();
            foreach (string type in response.refTypes)
                datasets.Add(new RefDataset { TypeName = type });
            return new RefDatasets { Enabled = true, DisableL2FallbackOnMiss = response.disableL2FallbackOnMiss, ResyncPoint = response.resyncPoint, RefDataset = datasets.ToArray() };
        }

        /// <summary>None: the cache defines no query indexes of the types.</summary>
        public Common.Util.TypeInfoMap GetTypeInfoMap()
        {
            return null;
        }

        public void PerformTouch(List<string> keys)
        {
            Command command = new Command { type = Command.Type.DATASET, datasetCommand = new DatasetCommand { subType = DatasetCommand.SubType.TOUCH } };
            // The touch reply is not read, so only a thrown error reaches the caller.
            command.datasetCommand.keys.AddRange(keys);
            ((Cache)Cache()).Send(command);
        }

        private DatasetResponse Dataset(DatasetCommand.SubType subType, int pollId = 0)
        {
            // Callers read only the dataset part of the reply. pollId matters only for POLL and is
            // 0 for the other subtypes.
            return ((Cache)Cache()).Send(new Command { type = Command.Type.DATASET, datasetCommand = new DatasetCommand { subType = subType, pollId = pollId } }).datasetResponse;
        }

        private ICache Cache()
        {
            string user = _userName ?? UserName;
            // The connection key joins id, server, port and user, with null parts as empty text:
            // cache "demo" with no server, port 0 and no user gives "demo||0|". The password is
            // not part of the key, so instances that differ only in password share one connection.
            string id = CacheId + "|" + _server + "|" + _port + "|" + user;
            lock (s_connections)
            {
                Cache cache;
                // A stored connection that is no longer connected is replaced by a fresh one under
                // the same key.
                if (!s_connections.TryGetValue(id, out cache) || !cache.IsConnected)
                {
                    CacheConnectionOptions options = new CacheConnectionOptions { FromClientCache = true };
                    if (_server != null || _port != 0)
                        options.ServerList = new List<ServerInfo> { new ServerInfo(_server ?? "127.0.0.1", _port != 0 ? _port : ServerInfo.DefaultPort) };
                    if (user != null)
                        options.UserCredentials = new Credentials(user, _userName != null ? _password : Password);
                    cache = CacheManager.GetCache(CacheId, options);
                    s_connections[id] = cache;
                }
                return cache;
            }
        }

        /// <summary>Drops the notifications of the keys registered here; the shared connection stays for the others.</summary>
        public void Dispose()
        {
            List<KeyValuePair<string, CacheDataNotificationCallback>> registered;
            lock (_callbacks)
            {
                // The registrations are copied and cleared under the lock, then unregistered
                // outside it, since each unregistration is a call to the service.
                registered = new List<KeyValuePair<string, CacheDataNotificationCallback>>(_callbacks);
                _callbacks.Clear();
            }
            foreach (KeyValuePair<string, CacheDataNotificationCallback> pair in registered)
            {
                try
                {
                    // Cache() may open a new connection here if the shared one is no longer
                    // connected.
                    Cache().MessagingService.UnRegisterCacheNotification(pair.Key, pair.Value, EventType.ItemUpdated | EventType.ItemRemoved);
                }
                catch (Runtime.Exceptions.OperationFailedException)
                {
                    // The connection is gone, and the registrations with it.
                }
            }
        }
    }
}
