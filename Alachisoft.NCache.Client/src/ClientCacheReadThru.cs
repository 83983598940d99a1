/*
 * Acts as the read-through provider of a client cache, loading entries it lacks from the server
 * cache it sits in front of. Init reads the server cache id and format flags and tries to connect.
 * Every later call first goes through CheckOrInitialize, which reconnects when the link is missing
 * or down. Loads fetch through the server cache's own read-through, register key notifications,
 * and turn each server item into a provider item carrying a sync dependency on the server key.
 * Per-call options live in thread-static fields, so the properties must be set on the same thread
 * that then calls LoadFromSource.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Common.DataSource;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using System;

namespace Alachisoft.NCache.Client
{
    /// <summary>
    /// This is the internal class used to provide read-thru functionalty 
    /// using local cache configiration if the NCache server in using read-thru
    /// </summary>
    class ClientCacheReadThru : IClientCacheReadThru, ICustomReadThru, IReadThruProvider
    {
        /// <summary>
        /// Set only from the "ServerCache" parameter in Init, which throws if it stays null; every
        /// reconnection and sync dependency reuses it.
        /// </summary>
        string _serverCacheId;
        /// <summary>
        /// ThreadStatic and static: a value set on one thread is invisible to others and is shared
        /// by all instances on that thread; a fresh thread sees null here and the type defaults in
        /// the fields below.
        /// </summary>
        [ThreadStatic]
        static string _providerName;
        [ThreadStatic]
        static bool _readOption;
        [ThreadStatic]
        static string _group;
        [ThreadStatic]
        static string _subGroup;
        /// <summary>
        /// Passed by ref to GetCacheItemInternal, so the call may overwrite it, and the new value
        /// stays with the thread for its next load.
        /// </summary>
        [ThreadStatic]
        static CacheItemVersion _version;
        [ThreadStatic]
        static LockHandle _lockHandle;
        /// <summary>
        /// Null when Init could not connect or after Dispose; CheckOrInitialize replaces it
        /// whenever it is null or disconnected.
        /// </summary>
        Cache _sourceCache;
        /// <summary>
        /// Together with _isObjectDataFormat, decides whether the server connection uses internal
        /// serialization; also handed to the SyncCache built for each item.
        /// </summary>
        bool _isInProc = false;
        bool _isObjectDataFormat;
        bool _internalserialization = false;
        [ThreadStatic]
        static ReadMode _readMode;

        #region IReadThruProvider Members

        /// <summary>
        /// Null or empty parameters leave _serverCacheId unset and end in the exception below;
        /// Boolean.Parse throws a FormatException for any value other than true or false.
        /// </summary>
        public void Init(IDictionary parameters, string cacheId)
        {
            if (parameters != null && parameters.Count > 0)
            {
                if (parameters.Contains("ServerCache"))
                {
                    _serverCacheId = parameters["ServerCache"] as string;
                }
                if (parameters.Contains("InProc"))
                {
                    _isInProc = Boolean.Parse(parameters["InProc"].ToString());
                }
                if (parameters.Contains("IsObjectDataFormat"))
                {
                    _isObjectDataFormat = Boolean.Parse(parameters["IsObjectDataFormat"].ToString());
                }
            }

            if (_serverCacheId == null)
                throw new OperationFailedException("This is not an expected behavior. Server cache id must not be empty.");

            // Init sets no credentials here, unlike CheckOrInitialize, which passes SyncCache's
            // user name and password when reconnecting.
            try
            {
                CacheConnectionOptions connectionOptions = new CacheConnectionOptions();
                connectionOptions.FromClientCache = true;

                _sourceCache = CacheManager.GetCache(_serverCacheId, connectionOptions, false, false);
            }
            catch (Runtime.Exceptions.LicensingException le)
            {
                // Only this licensing message is rethrown; a licensing exception with any other
                // message is swallowed and leaves _sourceCache as it was.
                if (le.Message.Contains("Not enough Client licenses available for this initialization"))
                {
                    throw le;
                }
            }
            catch (Exception)
            {
                // Init still succeeds, and the first load, lock or lock check retries the
                // connection through CheckOrInitialize.
                _sourceCache = null; // no connection with the parent cache
            }
        }

        /// <summary>
        /// Returns true at once while the connection is live; otherwise it reconnects. A connection
        /// error is logged with the user name and rethrown, so callers see the exception, not
        /// false; false comes only when GetCache returns null.
        /// </summary>
        bool CheckOrInitialize()
        {
            if (_sourceCache != null && _sourceCache.IsConnected)
                return true;
            CacheConnectionOptions options = new CacheConnectionOptions();
            if (SyncCache.UserName != null)
            {
                options.UserCredentials = new Alachisoft.NCache.Runtime.Caching.Credentials(SyncCache.UserName, SyncCache.Password);
            }

            try
            {
                options.FromClientCache = true;
                _sourceCache = CacheManager.GetCache(_serverCacheId, options, false, false);
            }
            catch (Exception e)
            {
                NCacheLog.Info(NCacheLog.LoggerNames.ClientLogs, "ClientCacheReadThru.CheckOrInitialize", e.Message + "... Username: " + SyncCache.UserName + ".");
                throw;
            }

            if (_sourceCache == null)
                return false;
            return true;
        }




        /// <summary>
        /// With no connection, serverItem stays null and ConvertCacheItem yields null, so the
        /// caller gets null for a miss. The exception text is translated in the catch block.
        /// </summary>
        public ProviderCacheItem LoadFromSource(string key)
        {
            ProviderCacheItem cacheItem = null;
            CacheItem serverItem = null;
            string clientId = null;

            try
            {
                if (CheckOrInitialize())
                {
                    // Internal serialization is turned on only when the client cache is in-proc
                    // and stores object data; the finally block leaves it in that mode, even if the
                    // fetch throws.
                    _sourceCache.InternalSerializationEnabled = _isInProc && _isObjectDataFormat;
                    ReadThruOptions readThruOptions = new ReadThruOptions(this.ReadMode, _providerName);
                    // Read-through on the server uses this thread's ReadMode and ProviderName; the
                    // current thread's group, subgroup, version and lock handle go along, with
                    // DONT_VERSION access and a zero lock timeout.
                    serverItem = _sourceCache.GetCacheItemInternal(key, _group, _subGroup, ref _version, LockAccessType.DONT_VERSION, TimeSpan.Zero, ref _lockHandle, readThruOptions, false);

                    CacheItemUpdatedCallback itemUpdatedCallback = new CacheItemUpdatedCallback(itemupdated);
                    CacheItemRemovedCallback itemRemovedCallback = new CacheItemRemovedCallback(itemremoved);
                    // Registered even when the server returned no item, so the key is watched
                    // either way; the two handlers below do nothing.
                    _sourceCache.RegisterKeyNotificationCallback(key, itemUpdatedCallback, itemRemovedCallback, true, CallbackType.DatasourceItemsUpdateCallback);
                }
                ConvertCacheItem(out cacheItem, serverItem, clientId, key);
                return cacheItem;
            }
            catch (Exception e)
            {
                // Connection loss is recognised only by message text, so a change in the server's
                // wording sends it down the plain rethrow path instead. The bare throw keeps the
                // original stack.
                if (e.Message.Contains("No server is available to process") || e.Message.Contains("Connection with server lost"))
                {
                    throw new Runtime.Exceptions.OperationFailedException(Common.ErrorHandling.ErrorCodes.ServerCache.SERVER_NOT_REACHABLE,
                                                     Common.ErrorHandling.ErrorMessages.GetErrorMessage(Common.ErrorHandling.ErrorCodes.ServerCache.SERVER_NOT_REACHABLE));
                }
                else
                    throw;
            }
            finally
            {
                // Not reset to the default: loads on other threads share this connection and may
                // still be fetching in this mode.
                if (_sourceCache != null)
                    _sourceCache.InternalSerializationEnabled = _isInProc && _isObjectDataFormat;
            }
        }

        /// <summary>
        /// Needed only as a delegate target for the notification registration; it must not throw
        /// when invoked.
        /// </summary>
        private void itemupdated(string key)
        {
            //Nothing to do here, but dont throw exception, at least for now.
        }

        private void itemremoved(string key, object value, CacheItemRemovedReason reason)
        {
            //Nothing to do here, but dont throw exception, at least for now.
        }

        /// <summary>
        /// Sets cacheItem to null for a missing server item. For an existing one it strips the
        /// client cache's own name tag from the named-tag list in the query info. For example, a
        /// list holding that tag and "region" keeps only "region". The QueryInfo table is the
        /// server item's own, so the item built below sees the edited list.
        /// </summary>
        private void ConvertCacheItem(out ProviderCacheItem cacheItem, CacheItem serverItem, string clientId, string key)
        {
            cacheItem = null;

            if (serverItem == null) return;

            Hashtable queryInfo = serverItem.QueryInfo != null ? serverItem.QueryInfo : new Hashtable();

            if (queryInfo != null)
            {
                Hashtable info = null;
                Hashtable tagsList = new Hashtable();

                if (queryInfo["named-tag-info"] != null)
                {
                    info = queryInfo["named-tag-info"] as Hashtable;
                    if (info != null)
                    {
                        tagsList = info["named-tags-list"] as Hashtable;
                    }
                }
                else
                {
                    // When there is no named-tag entry, an empty one is added so the structure
                    // exists; the Contains check below then finds nothing.
                    queryInfo["named-tag-info"] = info = new Hashtable();
                    info["named-tags-list"] = tagsList;
                }

                if (tagsList.Contains(Common.AppUtil.ClientCacheNameTag))
                {
                    tagsList.Remove(Common.AppUtil.ClientCacheNameTag);
                }
            }


            // Links the client entry to the same key in the server cache named by _serverCacheId,
            // using the client cache's id, the in-proc flag and SyncCache's credentials.
            CacheSyncDependency syncDependency = CacheSyncDependency.Create(_sourceCache.CacheImpl.PoolManager, _serverCacheId, key,
                 new SyncCache(_sourceCache.CacheId, null, 0, _isInProc), SyncCache.UserName,null);
            syncDependency.Password = SyncCache.Password;

            InternalProviderCacheItem item = new InternalProviderCacheItem(serverItem.GetValue<object>())
            {
                Group = serverItem.Group,
                Flags = serverItem.FlagMap,
                SubGroup = serverItem.SubGroup,
                ItemPriority = serverItem.Priority,
                Dependency = serverItem.Dependency,
                Tags = serverItem.Tags,
                Version = (ulong)((serverItem.Version != null) ? (long)serverItem.Version.Version : 0),
                NamedTags = serverItem.NamedTags,
                ClientID = clientId,
                QueryInfo = serverItem.QueryInfo,
                InternalSize = serverItem.Size,
                SyncDependency = syncDependency,
                IsSyncDependencyEncrypted = syncDependency != null ? syncDependency.IsEncrypted : false,
                Type = serverItem.TypeName
            };
            // Resync settings and expiration are copied from the server item, so the client entry
            // expires and resyncs the way the server entry does.
            item.ResyncOptions = new ResyncOptions(serverItem.IsResyncExpiredItems, serverItem.ResyncProviderName);
            item.Expiration = Common.ExpirationUtil.GetExpiration(serverItem.AbsoluteExpiration, serverItem.SlidingExpiration);

            // Replaces the value passed to the constructor with a ClientCacheItem wrapper, so the
            // type checks below look at the wrapper's Value.
            item.SetValue(new ClientCacheItem() { Value = serverItem.GetValue<object>(), QueryInfo = serverItem.QueryInfo, Flags = serverItem.FlagMap });

            ClientCacheItem clientItem = item.GetValue<object>() as ClientCacheItem;
            // The first matching type wins. Counters are flagged as collection items too, and
            // anything else is Normal with IsCollectionItem left at its default.
            if (clientItem.Value is DataTypes.Collections.DistributedList<object>)
            {
                item.IsCollectionItem = true;
                item.EntryType = Alachisoft.NCache.Common.Caching.EntryType.List;
            }
            else if (clientItem.Value is DataTypes.Collections.DistributedQueue<object>)
            {
                item.IsCollectionItem = true;
                item.EntryType = Alachisoft.NCache.Common.Caching.EntryType.Queue;
            }
            else if (clientItem.Value is DataTypes.Collections.DistributedDictionary<string, object>)
            {
                item.IsCollectionItem = true;
                item.EntryType = Alachisoft.NCache.Common.Caching.EntryType.Dictionary;
            }
            else if (clientItem.Value is DataTypes.Collections.DistributedHashSet<object>)
            {
                item.IsCollectionItem = true;
                item.EntryType = Alachisoft.NCache.Common.Caching.EntryType.HashSet;
            }
            else if (clientItem.Value is DataTypes.Counter.Counter)
            {
                item.IsCollectionItem = true;
                item.EntryType = Alachisoft.NCache.Common.Caching.EntryType.Counter;
            }
            else
            {
                item.EntryType = Alachisoft.NCache.Common.Caching.EntryType.Normal;
            }

            cacheItem = item;
        }



        /// <summary>
        /// Returns an empty dictionary when there is no connection or the server returns null. Keys
        /// the server does not return are absent from the result instead of mapped to null.
        /// </summary>
        public IDictionary<string, ProviderCacheItem> LoadFromSource(ICollection<string> keys)
        {
            IDictionary<string, ProviderCacheItem> providercachItems = new Dictionary<string, ProviderCacheItem>();
            try
            {
                IDictionary<string, CacheItem> serverItems = null;
                if (CheckOrInitialize())
                {
                    _sourceCache.InternalSerializationEnabled = _isInProc && _isObjectDataFormat;
                    ReadThruOptions readThruOptions = new ReadThruOptions(this.ReadMode, _providerName);
                    serverItems = _sourceCache.GetCacheItemBulk(keys, readThruOptions);
                }

                if (serverItems != null)
                {
                    IEnumerator<KeyValuePair<string, CacheItem>> pair = serverItems.GetEnumerator();

                    // Sized to the returned count, so each returned key fills one slot and all of
                    // them are registered in a single call.
                    string[] keysArray = new string[serverItems.Count];
                    int counter = 0;

                    while (pair.MoveNext())
                    {
                        ProviderCacheItem cacheItem = null;
                        CacheItem serverItem = pair.Current.Value;
                        string clientId = null;

                        ConvertCacheItem(out cacheItem, serverItem, clientId, pair.Current.Key);
                        providercachItems.Add(pair.Current.Key, cacheItem);

                        keysArray[counter++] = pair.Current.Key;
                    }

                    CacheItemUpdatedCallback itemUpdatedCallback = new CacheItemUpdatedCallback(itemupdated);
                    CacheItemRemovedCallback itemRemovedCallback = new CacheItemRemovedCallback(itemremoved);

                    // Unlike the single-key load, only keys the server returned are registered,
                    // and nothing is registered when serverItems is null.
                    _sourceCache.RegisterKeyNotificationCallback(keysArray, itemUpdatedCallback, itemRemovedCallback, true, CallbackType.DatasourceItemsUpdateCallback);
                }
                return providercachItems;
            }
            catch (Exception e)
            {
                if (e.Message.Contains("No server is available to process") || e.Message.Contains("Connection with server lost"))
                {
                    // Same translation as in the single-key load, but with the literal code 17500
                    // and its message.
                    throw new Runtime.Exceptions.OperationFailedException(17500,
                                                     Common.ErrorHandling.ErrorMessages.GetErrorMessage(17500));
                }
                else
                    throw;
            }
            finally
            {
                // Not reset to the default: loads on other threads share this connection and may
                // still be fetching in this mode.
                if (_sourceCache != null)
                    _sourceCache.InternalSerializationEnabled = _isInProc && _isObjectDataFormat;
            }

        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposing drops the connection, but it does not make the object unusable: a later load
        /// or lock call reconnects through CheckOrInitialize.
        /// </summary>
        public void Dispose()
        {
            if (_sourceCache != null)
            {
                _sourceCache.Dispose();
                _sourceCache = null;
            }
        }

        #endregion

        /// <summary>
        /// These properties just read and write the thread-static fields; set them before
        /// LoadFromSource on the same thread, or the load uses that thread's older values.
        /// </summary>
        public string ProviderName
        {
            get
            {
                return _providerName;
            }
            set
            {
                _providerName = value;
            }
        }

        public bool DoReadThru
        {
            get
            {
                return _readOption;
            }
            set
            {
                _readOption = value;
            }
        }

        public string Group
        {
            get
            {
                return _group;
            }
            set
            {
                _group = value;
            }
        }

        public string SubGroup
        {
            get
            {
                return _subGroup;
            }
            set
            {
                _subGroup = value;
            }
        }

        public ReadMode ReadMode
        {
            get
            {
                return _readMode;
            }
            set
            {
                _readMode = value;
            }
        }

        /// <summary>
        /// A lock id that is not a string becomes null in the handle. Without a connection the
        /// handle keeps the incoming values and false is returned. Otherwise the server's out
        /// handle replaces it, and its id and date are copied back when not null.
        /// </summary>
        public bool Lock(object key, ref object lockId, ref DateTime lockDate, TimeSpan lockTimeout)
        {
            bool acquired = false;
            var local_lockhandle = new LockHandle();
            local_lockhandle.LockId = lockId as string;
            local_lockhandle.LockDate = lockDate;
            if (CheckOrInitialize())
            {
                acquired = _sourceCache.Lock(key as string, lockTimeout, out local_lockhandle);
            }
            if (local_lockhandle != null)
            {
                lockId = local_lockhandle.LockId;
                lockDate = local_lockhandle.LockDate;
            }
            return acquired;
        }

        /// <summary>
        /// The handle goes by ref, so the server can fill in the id and date of the current lock;
        /// these are always written back, even without a connection.
        /// </summary>
        public bool IsLocked(object key, ref object lockId, ref DateTime lockDate)
        {
            bool isLock = false;
            var local_lockhandle = new LockHandle();
            local_lockhandle.LockId = lockId as string;
            local_lockhandle.LockDate = lockDate;

            if (CheckOrInitialize())
            {
                isLock = _sourceCache.IsLocked(key as string, ref local_lockhandle);
            }

            lockId = local_lockhandle.LockId;
            lockDate = local_lockhandle.LockDate;
            return isLock;
        }

        /// <summary>
        /// Loading distributed data types through this provider always throws
        /// NotSupportedException.
        /// </summary>
        public ProviderDataTypeItem<System.Collections.IEnumerable> LoadDataTypeFromSource(string name, DistributedDataType dataType)
        {
            throw new NotSupportedException();
        }

    }
}
