/*
 * Replays client-cache write operations against a server cache, using a connection obtained
 * through CacheManager with the FromClientCache flag set. Init reads the ServerCache, InProc and
 * IsObjectDataFormat parameters and tries to connect. CheckOrInitialize reconnects on demand
 * before each write. A single write is turned into a CacheItem by MakeCacheItem, which marks it
 * with the client-cache named tag, and is then sent as AddOperation, InsertOperation or
 * DeleteInternal. Bulk writes are grouped by type and sent as AddBulkOperation,
 * InsertBulkOperation or RemoveBulk. Credentials and the sync cache come from incoming
 * InternalProviderCacheItems through InitializeSyncCache and are kept in instance fields shared by
 * later calls, and ReturnResult turns exceptions into Failure or FailureRetry results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Events;
using DataSourceProviders = Alachisoft.NCache.Caching.DatasourceProviders;

namespace Alachisoft.NCache.Client
{
    // Write-through provider that writes client cache operations to the server cache
    internal partial class ClientCacheWriteThru : Common.DataSource.ICustomWriteThru, Runtime.DatasourceProviders.IWriteThruProvider
    {
        /// <summary>
        /// Because the field is ThreadStatic and static, each thread has its own value, shared by
        /// every instance on that thread. CreateWriteOptions writes it, so ProviderName returns
        /// whatever the last internal operation on the calling thread set, and null on a thread
        /// that has set nothing.
        /// </summary>
        [ThreadStatic]
        private static string _providerName;
        #region ICustomWriteThru Members

        /// <summary>
        /// Parameters are read only from a non-empty dictionary. If ServerCache is absent or empty,
        /// an OperationFailedException is thrown. A failed connection other than a licensing error
        /// leaves _sourceCache null, and the next write retries through CheckOrInitialize.
        /// </summary>
        public void Init(System.Collections.IDictionary parameters, string cacheId)
        {
            #region Reading Parameters sent by Config

            // Parameters:
            // 1. ServerCache  (Mandatory)
            //      Name/Id of cache at server
            // 2. InProc (Optional and Internal Use only)

            if (parameters != null && parameters.Count > 0)
            {
                if (parameters.Contains("ServerCache"))
                    this._serverCacheId = parameters["ServerCache"] as string;
                // Boolean.Parse accepts only "True" or "False", case-insensitive and with
                // surrounding whitespace allowed. Any other value throws FormatException out of
                // Init.
                if (parameters.Contains("InProc"))
                    this._isInProc = Boolean.Parse(parameters["InProc"].ToString());
                if (parameters.Contains("IsObjectDataFormat"))
                    this._isObjectDataFormat = Boolean.Parse(parameters["IsObjectDataFormat"].ToString());
                    
            }
            #endregion

            if (!string.IsNullOrEmpty(this._serverCacheId))
            {

                try
                {
                    CacheConnectionOptions connectionOptions = new CacheConnectionOptions();
                    // At this point _user_id and _pass_word hold values only if
                    // InitializeSyncCache has already run on this instance. Otherwise the
                    // credentials are built from nulls.
                    connectionOptions.UserCredentials = new Alachisoft.NCache.Runtime.Security.Credentials(this._user_id, this._pass_word);
                    connectionOptions.FromClientCache = true;
                    this._sourceCache = CacheManager.GetCache(this._serverCacheId, connectionOptions);
                }
                catch (Runtime.Exceptions.LicensingException)
                {
                    // Licensing failures reach the caller of Init. Every other connection error is
                    // swallowed just below.
                    throw;
                }
                catch (Exception)
                {
                    this._sourceCache = null;
                }
            }
            else
            {
                throw new Runtime.Exceptions.OperationFailedException("This is not an expected behavior. Server cache id must not be empty.");
            }
        }

        /// <summary>
        /// One operation runs end to end here. The item is validated and its lock id, access type
        /// and version are read. The sync cache and credentials are then set up, and the write is
        /// sent to the server cache for its type. Every exception is turned into an OperationResult
        /// rather than thrown.
        /// </summary>
        public Runtime.DatasourceProviders.OperationResult WriteToDataSource(Runtime.DatasourceProviders.WriteOperation operation)
        {
            DateTime start = DateTime.Now;
            start.ToUniversalTime();

            object oLockId = null;
            string sOriginalClientId = null;
            short updateCallbackId = -1, dsCallbackId = -1, removeCallbackId = -1;
            EventDataFilter updateDataFilter = EventDataFilter.None;
            EventDataFilter removeDataFilter = EventDataFilter.None;


            LockAccessType lockAccessType = LockAccessType.DEFAULT;
            ulong version = 0;


            // A Delete may arrive without a ProviderItem, but Add and Update need one. The
            // "ProviderCacheItem is null" message matches none of ReturnResult's retry patterns,
            // so the result is Failure.
            if (!IsOperationValid(operation))
                return ReturnResult(operation, new Exception("ProviderCacheItem is null"));

            // This fills the client ID, callback ids and data filters by ref. The Add and Update
            // calls below forward them to the server.
            DataSourceProviders.InternalWriteOperation writeOps = GetWriteOperation(operation, ref sOriginalClientId, ref removeCallbackId, ref updateCallbackId, ref dsCallbackId,ref  updateDataFilter, ref removeDataFilter);

            // Lock and version data exist only on InternalProviderCacheItem. For any other item
            // type, oLockId stays null, the access type stays DEFAULT and the version stays 0.
            DataSourceProviders.InternalProviderCacheItem item = operation.ProviderItem as DataSourceProviders.InternalProviderCacheItem;

            if (item != null)
            {
                try
                {
                   

                    DateTime lastModified = item.LastModifiedTime;
                    oLockId = item.LockId;
                    lockAccessType = item.AccessType;
                    version = item.Version;

                    // InitializeSyncCache may copy credentials into _user_id and _pass_word. It
                    // must run before CheckOrInitialize so that a reconnect uses them.
                    InitializeSyncCache(item);
                }
                catch (Exception e)
                {
                    // Built directly as FailureRetry, with the same "No server is available"
                    // prefix that ReturnResult adds, so the caller can retry the operation.
                    return new Runtime.DatasourceProviders.OperationResult(operation, Runtime.DatasourceProviders.OperationResult.Status.FailureRetry, new Exception("No server is available to process the request." + e.ToString(), e));
                }
            }

            switch (operation.OperationType)
            {
                case Runtime.DatasourceProviders.WriteOperationType.Add:
                    try
                    {
                        // The item is built before the connection check, so an exception from
                        // MakeCacheItem is also caught below and reported through ReturnResult.
                        CacheItem cacheItem = MakeCacheItem(operation);

                        Runtime.Caching.WriteThruOptions writeThruOptions = CreateWriteOptions(operation);
                        // If GetCache returns null, nothing is sent and the code still reaches the
                        // success result below. An exception from GetCache is caught and mapped by
                        // ReturnResult.
                        if (this.CheckOrInitialize())
                        {
                            // Internal serialization is turned off for every call except the
                            // in-process object-data-format case. The finally block below leaves it
                            // in that mode.
                            _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;

                            long lockCookie = 0;


                            // The ref/out arguments, original client id, callback ids and data
                            // filters all come from GetWriteOperation. The value, dependency,
                            // expiration, group and tags come from the CacheItem that
                            // MakeCacheItem built.
                            object obj = _sourceCache.AddOperation(operation.Key, cacheItem.GetValue<object>(), cacheItem.Dependency,
                                    cacheItem.SyncDependency, cacheItem.AbsoluteExpiration, cacheItem.SlidingExpiration,

                                    cacheItem.Priority, writeThruOptions.Mode,
                                    null, null, null, Caching.Events.EventTypeInternal.None,
                                    cacheItem.IsResyncExpiredItems, cacheItem.Group, cacheItem.SubGroup, cacheItem.Tags, writeThruOptions.ProviderName,
                                     cacheItem.ResyncProviderName, cacheItem.NamedTags,cacheItem.CacheItemUpdatedCallback,cacheItem.CacheItemRemovedCallback, updateDataFilter, removeDataFilter, ref lockCookie, true,
                                    sOriginalClientId, updateCallbackId, removeCallbackId, dsCallbackId);
                            // The result is unboxed as ulong, so anything other than a boxed ulong
                            // throws, and the catch below reports it as a failed result. The
                            // version is kept on the InternalWriteOperation returned by
                            // GetWriteOperation.
                            writeOps.L2CacheItemVersion = (ulong)obj;

                            // Runs only after a successful send. It removes the client-cache tag
                            // that MakeCacheItem put into the item's QueryInfo.
                            RemoveClientCacheTag(operation);
                        }
                        return ReturnResult(operation, null);

                    }
                    catch (Exception ex)
                    {
                        return ReturnResult(operation, ex);
                    }finally
                    {
                        // Not reset to the default: writes on other threads share this connection
                        // and may still be sending in this mode, even after a failing AddOperation.
                        if (_sourceCache != null)
                            _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                    }

                case Runtime.DatasourceProviders.WriteOperationType.Delete:
                    try
                    {
                        Runtime.Caching.WriteThruOptions writeThruOptions = CreateWriteOptions(operation);
                        if (this.CheckOrInitialize())
                        {
                             _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                            // A lock handle is built only when the item carried a lock id, stamped
                            // with the current time. The version from the item, or 0, is sent so
                            // the server can check it. The event type is taken from the write
                            // options.
                            _sourceCache.DeleteInternal(operation.Key, writeThruOptions.Mode, writeThruOptions.OnDataSourceModified,
                                Caching.Events.EventsUtil.GetEventTypeInternal(writeThruOptions.EventType), oLockId != null ? new LockHandle((string)oLockId, DateTime.Now) : null, new CacheItemVersion(version), lockAccessType, writeThruOptions.ProviderName);

                        }
                        return ReturnResult(operation, null);


                    }
                    catch (Exception ex)
                    {

                        return ReturnResult(operation, ex);
                    }
                    finally
                    {
                        if (_sourceCache != null)
                            _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                    }

                case Runtime.DatasourceProviders.WriteOperationType.Update:
                    try
                    {
                        CacheItem cacheItem = MakeCacheItem(operation);

                        Runtime.Caching.WriteThruOptions writeThruOptions = CreateWriteOptions(operation);

                        if (this.CheckOrInitialize())
                        {

                            long lockCookie = 0;

                            // When GetWriteOperation left all three callback ids at -1, the update is
                            // sent under this client's own ID. Only the update path does this; add
                            // and delete pass sOriginalClientId through unchanged.
                            if (removeCallbackId == -1 && updateCallbackId == -1 && dsCallbackId == -1)
                            {
                                // With no callback ids to forward, this connection's ClientID
                                // stands in for the original client id.
                                sOriginalClientId = _sourceCache.CacheImpl.ClientID;
                            }
                             _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                            CacheItemVersion obj=_sourceCache.InsertOperation(operation.Key, cacheItem.GetValue<object>(), cacheItem.Dependency,
                                    cacheItem.SyncDependency, cacheItem.AbsoluteExpiration, cacheItem.SlidingExpiration,
                                    cacheItem.Priority, writeThruOptions.Mode,
                                    null, null, null, Caching.Events.EventTypeInternal.None,
                                    cacheItem.IsResyncExpiredItems, cacheItem.Group, cacheItem.SubGroup, oLockId != null ? new LockHandle((string)oLockId, DateTime.Now) : null,
                                    cacheItem.Version, lockAccessType, cacheItem.Tags, writeThruOptions.ProviderName,
                                    cacheItem.ResyncProviderName, cacheItem.NamedTags, cacheItem.CacheItemUpdatedCallback, cacheItem.CacheItemRemovedCallback, updateDataFilter, removeDataFilter, ref lockCookie, true,
                                   sOriginalClientId, updateCallbackId, removeCallbackId, dsCallbackId);
                            // InsertOperation may return null. In that case L2CacheItemVersion is
                            // left as GetWriteOperation set it.
                            if (obj != null)
                                writeOps.L2CacheItemVersion = obj.Version;

                            RemoveClientCacheTag(operation);

                        }

                        return ReturnResult(operation, null);
                    }
                    catch (Exception ex)
                    {
                        return ReturnResult(operation, ex);
                    }
                    finally
                    {
                        if (_sourceCache != null)
                            _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                    }


            }

            // Reached only for operation types outside Add, Delete and Update. Such operations are
            // reported as success without contacting the server.
            return ReturnResult(operation, null);

        }

        /// <summary>
        /// Data-type operations are not handled by this provider and always throw.
        /// </summary>
        public Runtime.DatasourceProviders.OperationResult WriteToDataSource(Runtime.DatasourceProviders.DataTypeWriteOperation operation)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Example: input [Update a, Add b, Delete c, Update d] makes three calls: Add [b], Update
        /// [a, d], Delete [c]. Results come back grouped as adds, then updates, then deletes, not
        /// in input order. Operations of any other type get no result.
        /// </summary>
        public ICollection<Runtime.DatasourceProviders.OperationResult> WriteToDataSource(ICollection<Runtime.DatasourceProviders.WriteOperation> operations)
        {
            //each type of operation is executed in bulk one time,
            //so all of the add are grouped in one and so forth
            List<Runtime.DatasourceProviders.OperationResult> results = new List<Runtime.DatasourceProviders.OperationResult>();

            List<Runtime.DatasourceProviders.WriteOperation> addOps = new List<Runtime.DatasourceProviders.WriteOperation>();
            List<Runtime.DatasourceProviders.WriteOperation> insertOps = new List<Runtime.DatasourceProviders.WriteOperation>();
            List<Runtime.DatasourceProviders.WriteOperation> removeOps = new List<Runtime.DatasourceProviders.WriteOperation>();

            foreach (Runtime.DatasourceProviders.WriteOperation op in operations)
            {
                if (op.OperationType == Runtime.DatasourceProviders.WriteOperationType.Add)
                    addOps.Add(op);
                else if (op.OperationType == Runtime.DatasourceProviders.WriteOperationType.Update)
                    insertOps.Add(op);
                else if (op.OperationType == Runtime.DatasourceProviders.WriteOperationType.Delete)
                    removeOps.Add(op);

            }

            // Bulk Add
            if (addOps.Count > 0)
            {
                results.AddRange(BulkWriteToDataSource(addOps.ToArray(), Runtime.DatasourceProviders.WriteOperationType.Add));
            }

            // Bulk Insert
            if (insertOps.Count > 0)
            {
                results.AddRange(BulkWriteToDataSource(insertOps.ToArray(), Runtime.DatasourceProviders.WriteOperationType.Update));
            }

            //Bulk Remove
            if (removeOps.Count > 0)
            {
                results.AddRange(BulkWriteToDataSource(removeOps.ToArray(), Runtime.DatasourceProviders.WriteOperationType.Delete));
            }

            return results.ToArray();
        }
        public ICollection<Runtime.DatasourceProviders.OperationResult> WriteToDataSource(ICollection<Runtime.DatasourceProviders.DataTypeWriteOperation> operations)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds one pre-set Failure result per key, then collects CacheItems and sends them in
        /// one bulk call for the given type. The client id, callback ids and filters are passed by
        /// ref through every GetWriteOperation call in the loop, so the bulk call forwards the
        /// values left after the last operation.
        /// </summary>
        private Runtime.DatasourceProviders.OperationResult[] BulkWriteToDataSource(Runtime.DatasourceProviders.WriteOperation[] ops, Runtime.DatasourceProviders.WriteOperationType type)
        {
            string sOriginalClientId = null;
            short removeCallbackId = -1, updateCallbackId = -1, dsCallbackId = -1;

            EventDataFilter updateDataFilter = EventDataFilter.None;
            EventDataFilter removeDataFilter = EventDataFilter.None;

            Dictionary<string, DataSourceProviders.InternalOperationResult> resultCollection = new Dictionary<string, DataSourceProviders.InternalOperationResult>();

            Dictionary<string, CacheItem> cacheItems = new Dictionary<string, CacheItem>();
            foreach (Runtime.DatasourceProviders.WriteOperation item in ops)
            {
                DataSourceProviders.InternalWriteOperation writeOps = GetWriteOperation(item, ref sOriginalClientId, ref removeCallbackId, ref updateCallbackId, ref dsCallbackId, ref updateDataFilter, ref removeDataFilter);

                // Every key starts as Failure. An Add or Update whose item is not an
                // InternalProviderCacheItem never enters cacheItems and keeps this result. A
                // repeated key replaces the earlier operation's result entry.
                resultCollection[item.Key] = new DataSourceProviders.InternalOperationResult(item, Runtime.DatasourceProviders.OperationResult.Status.Failure);

                DataSourceProviders.InternalProviderCacheItem internalProviderCacheItem = item.ProviderItem as DataSourceProviders.InternalProviderCacheItem;

                if (internalProviderCacheItem != null)
                {
                    try
                    {
                        // InitializeSyncCache takes the same monitor again, which is allowed
                        // because Monitor locks are re-entrant on the same thread.
                        lock (this)
                        {
                            InitializeSyncCache(internalProviderCacheItem);
                        }
                    }
                    catch (Exception)
                    {
                        // Error 17500 marks this key as failed, but the finally block below still
                        // puts the item in the batch. The bulk outcome then updates this entry: a
                        // failure replaces it, and a success only sets its status.
                        resultCollection[item.Key] = ReturnResult(item, new Runtime.Exceptions.OperationFailedException(17500, Common.ErrorHandling.ErrorMessages.GetErrorMessage(17500)));
                    }

                    finally
                    {
                        // The first operation for a key supplies the CacheItem. For example, two
                        // Updates to "k" send the first update's data while resultCollection["k"]
                        // holds the second operation.
                        if (!cacheItems.ContainsKey(item.Key))
                        {
                            cacheItems.Add(item.Key, MakeCacheItem(item));
                        }
                    }

                }
                else if (item.OperationType == Runtime.DatasourceProviders.WriteOperationType.Delete)
                {
                   // Deletes need only the key, so null is stored as the value. RemoveBulk reads
                   // just the Keys.
                   if (!cacheItems.ContainsKey(item.Key))
                        cacheItems.Add(item.Key, null);

                }

            }

            // When no item was collected, no call is made and every result stays Failure.
            if (cacheItems.Count > 0)
            {
                // The whole batch uses the write mode and provider name of the first operation.
                // This call also sets the thread's _providerName.
                Runtime.Caching.WriteThruOptions writeThruOptions = CreateWriteOptions(ops[0]);

                // One slot per distinct key, filled by the bulk call through ref. The slots are
                // not read afterwards in this method.
                long[] versions = new long[cacheItems.Count];
                switch (type)
                {
                    case Runtime.DatasourceProviders.WriteOperationType.Add:
                        try
                        {
                            if (this.CheckOrInitialize())
                            {
                                _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                                System.Collections.IDictionary failedAdd = null;

                                // The returned dictionary maps failed keys to their errors. Keys
                                // not in it count as successes, and failedAdd is read for those
                                // keys as key to a value whose string form is the item version.
                                // Unlike the insert path, the event type from the options is
                                // forwarded here.
                                IDictionary result = (_sourceCache.AddBulkOperation(cacheItems, writeThruOptions.Mode, null, Caching.Events.EventsUtil.GetEventTypeInternal(writeThruOptions.EventType), writeThruOptions.ProviderName, ref versions, true, sOriginalClientId, updateCallbackId, removeCallbackId, dsCallbackId, updateDataFilter, removeDataFilter, true /*isInternal*/, out failedAdd, default(CallbackType)));
                                foreach (string key in cacheItems.Keys)
                                {
                                    if (result.Contains(key))
                                    {
                                        // A value that is not an Exception becomes null here, and
                                        // ReturnResult then reports Success for that key.
                                        resultCollection[key] = ReturnResult(resultCollection[key].Operation, result[key] as Exception);
                                    }
                                    else
                                    {
                                        resultCollection[key].OperationStatus = Runtime.DatasourceProviders.OperationResult.Status.Success;

                                        if (failedAdd != null && failedAdd.Contains(key))
                                        {
                                            // Convert.ToUInt64 throws on a non-numeric string. The
                                            // catch below then marks every key in the batch with
                                            // that exception.
                                            resultCollection[key].ItemVersion = Convert.ToUInt64(failedAdd[key].ToString());
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error with code 70000 is matched by exact message text and
                            // rethrown. It leaves WriteToDataSource, so the results of groups
                            // already sent in the same call are not returned.
                            if (ex.Message == Alachisoft.NCache.Common.ErrorHandling.ErrorMessages.GetErrorMessage(70000))
                                throw ex;
                            // Every key in the batch gets the same exception. ReturnResult turns
                            // connection-loss messages into FailureRetry and anything else into
                            // Failure.
                            foreach (string key in cacheItems.Keys)
                            {
                                resultCollection[key] = ReturnResult(resultCollection[key].Operation, ex);
                            }

                        }
                        finally
                        {
                            if (_sourceCache != null)
                                _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                        }

                        break;
                    case Runtime.DatasourceProviders.WriteOperationType.Update:
                        try
                        {
                            if (this.CheckOrInitialize())
                            {
                                _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                                System.Collections.IDictionary failedInsert = null;

                                // Same result handling as the add path, except that no event type
                                // is forwarded: EventTypeInternal.None is sent.
                                IDictionary result = (_sourceCache.InsertBulkOperation(cacheItems, writeThruOptions.Mode, null, Caching.Events.EventTypeInternal.None, writeThruOptions.ProviderName, ref versions, true, sOriginalClientId, updateCallbackId, removeCallbackId, dsCallbackId, updateDataFilter, removeDataFilter, true, /*internal*/ out failedInsert, default(CallbackType)));
                                foreach (string key in cacheItems.Keys)
                                {
                                    if (result.Contains(key))
                                    {
                                        resultCollection[key] = ReturnResult(resultCollection[key].Operation, result[key] as Exception);
                                    }
                                    else
                                    {
                                        resultCollection[key].OperationStatus = Runtime.DatasourceProviders.OperationResult.Status.Success;

                                        if (failedInsert != null && failedInsert.Contains(key))
                                        {
                                            resultCollection[key].ItemVersion = Convert.ToUInt64(failedInsert[key].ToString());
                                        }
                                    }

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message == Alachisoft.NCache.Common.ErrorHandling.ErrorMessages.GetErrorMessage(70000))
                                throw ex;
                            foreach (string key in cacheItems.Keys)
                            {
                                resultCollection[key] = ReturnResult(resultCollection[key].Operation, ex);
                            }

                        }
                        finally
                        {
                            if (_sourceCache != null)
                                _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                        }

                        break;
                    case Runtime.DatasourceProviders.WriteOperationType.Delete:
                        try
                        {
                            if (this.CheckOrInitialize())
                            {
                                 _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                                // RemoveBulk gives no per-key outcome, so success is decided only
                                // by the absence of an exception.
                                _sourceCache.RemoveBulk(cacheItems.Keys.ToArray(), writeThruOptions);
                            }
                            // This loop is outside the connection check. Keys become Success even
                            // when CheckOrInitialize returned false and nothing was sent.
                            foreach (string key in cacheItems.Keys)
                            {
                                resultCollection[key].OperationStatus = Runtime.DatasourceProviders.OperationResult.Status.Success;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message == Alachisoft.NCache.Common.ErrorHandling.ErrorMessages.GetErrorMessage(70000))
                                throw ex;
                            foreach (string key in cacheItems.Keys)
                            {
                                resultCollection[key] = ReturnResult(resultCollection[key].Operation, ex);
                            }
                        }
                        finally
                        {
                            if (_sourceCache != null)
                                _sourceCache.InternalSerializationEnabled = (_isInProc && _isObjectDataFormat) ? true : false;
                        }

                        break;
                    default:
                        break;
                }
            }

            // One result per distinct key, including keys whose operations never reached the bulk
            // call.
            return resultCollection.Values.ToArray();
        }
     

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Both references are cleared after disposal, so a second call does nothing. A later write
        /// would reconnect through CheckOrInitialize, and InitializeSyncCache would take a new sync
        /// cache from the next item.
        /// </summary>
        public void Dispose()
        {
            if (_sourceCache != null)
            {
                _sourceCache.Dispose();
                _sourceCache = null;
            }
            if (_syncCache != null)
            {
                _syncCache.Dispose();
                _syncCache = null;
            }
        }

        #endregion
        #region IDatasourceProvider Members

        /// <summary>
        /// Backed by the thread-static field, so a value set on one thread is invisible on others.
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
        #endregion

        /// <summary>
        /// Check if source cache is initialized or not. If not, try to initialize.
        /// </summary>
        /// <returns>True in case of initialized, false in case of not-initialized</returns>
        private bool CheckOrInitialize()
        {
            // A connection is reused only while IsConnected is true. Otherwise a new connection
            // replaces it, and any exception from GetCache reaches the caller's catch.
            if (this._sourceCache != null && this._sourceCache.IsConnected)
                return true;

            // Unlike Init, the encryption flag from the last InitializeSyncCache call is applied
            // to the credentials here.
            Alachisoft.NCache.Runtime.Security.Credentials credentails = new Alachisoft.NCache.Runtime.Security.Credentials(_user_id, _pass_word);
            credentails.IsEncrypted = this._isEncrypted;
            CacheConnectionOptions connectionOptions = new CacheConnectionOptions() { UserCredentials = credentails };
            connectionOptions.FromClientCache = true;
            this._sourceCache = CacheManager.GetCache(this._serverCacheId, connectionOptions);
            if (this._sourceCache == null)
                return false;

            return true;

        }

        /// <summary>
        /// Undoes the client-cache tag that MakeCacheItem set. When the item's QueryInfo is
        /// non-null, both methods work on the same Hashtable, so the tag is gone from the item
        /// after the send. When QueryInfo is null, the new table is never attached to the item, so
        /// nothing is kept.
        /// </summary>
        private void RemoveClientCacheTag(Runtime.DatasourceProviders.WriteOperation operation)
        {
            try
            {
                DataSourceProviders.InternalProviderCacheItem item = operation.ProviderItem as DataSourceProviders.InternalProviderCacheItem;
                if (item != null)
                {
                    Hashtable queryInfo = item.QueryInfo != null ? item.QueryInfo : new Hashtable();
                    if (queryInfo != null)
                    {
                        Hashtable namedTag = null;
                        Hashtable namedTagList = new Hashtable();
                        if (queryInfo["named-tag-info"] != null)
                        {
                            namedTag = queryInfo["named-tag-info"] as Hashtable;
                            if (namedTag != null)
                                namedTagList = namedTag["named-tags-list"] as Hashtable;
                        }
                        else
                        {
                            // Adds an empty named-tag structure to the item's own QueryInfo, so
                            // after this call it holds "named-tag-info" with an empty
                            // "named-tags-list".
                            queryInfo["named-tag-info"] = namedTag = new Hashtable();
                            namedTag["named-tags-list"] = namedTagList;
                        }
                        // Any exception in this method, such as a null "named-tags-list" entry, is
                        // swallowed by the empty catch, so tag removal never fails a write.
                        if (namedTagList.Contains(Alachisoft.NCache.Common.AppUtil.ClientCacheNameTag))
                            namedTagList.Remove(Alachisoft.NCache.Common.AppUtil.ClientCacheNameTag);
                    }

                }

            }
            catch {}
        
        }

        /// <summary>
        /// Copies value, priority, expiration, resync options, dependency, group, subgroup and tags
        /// from the provider item. For an InternalProviderCacheItem it also sets version and flags,
        /// and wraps the value in a ClientCacheItem that carries the client-cache named tag in its
        /// QueryInfo.
        /// </summary>
        private CacheItem MakeCacheItem(Runtime.DatasourceProviders.WriteOperation operation)
        {
            CacheItem item = new CacheItem(operation.ProviderItem.GetValue<object>());
            item.Priority = operation.ProviderItem.ItemPriority;

            if (operation.ProviderItem.AbsoluteExpiration != Cache.NoAbsoluteExpiration)
            {

                item.Expiration = new Runtime.Caching.Expiration(Runtime.Caching.ExpirationType.Absolute);
                // The absolute time becomes a span from now. For example, an expiry of 10:05 at
                // 10:00 gives ExpireAfter of 5 minutes.
                item.Expiration.ExpireAfter = operation.ProviderItem.AbsoluteExpiration - DateTime.Now;
            }
            if (operation.ProviderItem.SlidingExpiration != Cache.NoSlidingExpiration)
            {

                // The sliding check runs second, so when both expirations are set, the sliding one
                // replaces the absolute one.
                item.Expiration = new Runtime.Caching.Expiration(Runtime.Caching.ExpirationType.Sliding);
                item.Expiration.ExpireAfter = operation.ProviderItem.SlidingExpiration;
            }

            item.ResyncOptions = new Runtime.Caching.ResyncOptions(operation.ProviderItem.ResyncItemOnExpiration, operation.ProviderItem.ResyncProviderName);
            item.Dependency = operation.ProviderItem.Dependency;
            item.Group = operation.ProviderItem.Group;
            item.SubGroup = operation.ProviderItem.SubGroup;

            DataSourceProviders.InternalProviderCacheItem internalItem = operation.ProviderItem as DataSourceProviders.InternalProviderCacheItem;
            if (internalItem != null)
            {
                item.Version = new CacheItemVersion(internalItem.Version);
                // When the item has QueryInfo, this is the same Hashtable object, so the tags
                // added below also appear in the provider item's QueryInfo.
                Hashtable queryInfo = internalItem.QueryInfo != null ? internalItem.QueryInfo : new Hashtable();
                if (queryInfo != null)
                {
                    Hashtable namedTag = null;
                    Hashtable namedTagList = new Hashtable();
                    Hashtable namedTagsTypeList = new Hashtable();
                    if (queryInfo["named-tag-info"] != null)
                    {
                        namedTag = queryInfo["named-tag-info"] as Hashtable;
                        if (namedTag != null)
                        {
                            namedTagList = namedTag["named-tags-list"] as Hashtable;
                            namedTagsTypeList = namedTag["named-tags-types-list"] as Hashtable;
                        }
                    }
                    else
                    {
                        queryInfo["named-tag-info"] = namedTag = new Hashtable();
                        namedTag["named-tags-list"] = namedTagList;
                        namedTag["named-tags-types-list"] = namedTagsTypeList;
                    }

                    bool updateCount = true;
                    // The client-cache tag is set, replacing any earlier entry, for example when
                    // the same item is made into a cache item twice.
                    namedTagList[Alachisoft.NCache.Common.AppUtil.ClientCacheNameTag] = updateCount;
                    // The type entry records the tag value's type name, which for a bool is
                    // "System.Boolean".
                    namedTagsTypeList[Alachisoft.NCache.Common.AppUtil.ClientCacheNameTag] = updateCount.GetType().FullName;

                    // Replaces the raw value set by the constructor with a ClientCacheItem holding
                    // the value, query info, flags and group data type. Non-internal items keep
                    // the raw value and carry no client-cache tag.
                    item.SetValue(new Common.DataSource.ClientCacheItem
                    {
                        Value = operation.ProviderItem.GetValue<object>(),
                        QueryInfo = queryInfo,
                        Flags = internalItem.Flags,
                        GroupDataType = internalItem.Type
                       
                    });
                }
            }

            item.Tags = operation.ProviderItem.Tags;
            DataSourceProviders.InternalProviderCacheItem internalProviderCacheItem = operation.ProviderItem as DataSourceProviders.InternalProviderCacheItem;
            if (internalProviderCacheItem != null && item != null)
                item.FlagMap = internalProviderCacheItem.Flags;

            return item;
        }

        /// <summary>
        /// The mode defaults to WriteMode.None. Only an InternalWriteOperation can raise it to
        /// WriteThru or WriteBehind and supply a provider name. For any other operation,
        /// ProviderName stays unset and _providerName is left unchanged.
        /// </summary>
        private Runtime.Caching.WriteThruOptions CreateWriteOptions(Runtime.DatasourceProviders.WriteOperation operation)
        {
            Runtime.Caching.WriteThruOptions wtOptions = new Runtime.Caching.WriteThruOptions(Runtime.Caching.WriteMode.None);

            if (operation is DataSourceProviders.InternalWriteOperation)
            {
                DataSourceProviders.InternalWriteOperation internalOp = operation as DataSourceProviders.InternalWriteOperation;
                if (internalOp.OperationWriteOption == DataSourceProviders.InternalWriteOperation.WriteOption.WriteThru)
                    wtOptions = new Runtime.Caching.WriteThruOptions(Runtime.Caching.WriteMode.WriteThru);
                if (internalOp.OperationWriteOption == DataSourceProviders.InternalWriteOperation.WriteOption.WriteBehind)
                    wtOptions = new Runtime.Caching.WriteThruOptions(Runtime.Caching.WriteMode.WriteBehind);
                wtOptions.ProviderName = _providerName = internalOp.ProviderName;
            }

            return wtOptions;
        }

        /// <summary>
        /// Creates OperationResult using exception if occured, otherwise considered as success.
        /// </summary>
        private DataSourceProviders.InternalOperationResult ReturnResult(Runtime.DatasourceProviders.WriteOperation operation, Exception e)
        {
            // A null exception means success. The returned InternalOperationResult type lets the
            // bulk code store it directly in resultCollection.
            if (e == null)
                return new DataSourceProviders.InternalOperationResult(operation, Runtime.DatasourceProviders.OperationResult.Status.Success);
           

            // The case-sensitive substring checks pick out connection loss. For example,
            // "Connection with server lost" yields FailureRetry with a wrapping exception whose
            // message starts "No server is available to process the request.", while any other
            // message yields Failure with the original exception.
            if (e.Message.Contains("No server is available to process") || e.Message.Contains("Connection with server lost") || e.Message.Contains("Server cache is inaccessible.") )
            {
                return new DataSourceProviders.InternalOperationResult(operation, Runtime.DatasourceProviders.OperationResult.Status.FailureRetry, new Exception("No server is available to process the request." + e.ToString(), e));
            }
            return new DataSourceProviders.InternalOperationResult(operation, Runtime.DatasourceProviders.OperationResult.Status.Failure, e);
        }

        private void InitializeSyncCache(DataSourceProviders.InternalProviderCacheItem item)
        {
            // Credentials are copied only while still null, so the first item that supplies them
            // fixes them for this instance. The encryption flag is overwritten on every call.
            if (this._user_id == null)
            {
                this._user_id = item.SyncCacheUserName;
            }
            if (this._pass_word == null)
            {
                this._pass_word = item.SyncCachePassword;
            }
            this._isEncrypted = item.IsSyncDependencyEncrypted;
            lock (this)
            {

                // Only the first item whose SyncCache is a SyncCache sets the field and
                // initializes it with that item's credentials. Items holding anything else leave
                // the field null, so the next item is tried.
                if (this._syncCache == null)
                {
                    this._syncCache = item.SyncCache as SyncCache;
                    if (this._syncCache != null)
                        this._syncCache.Initialize(item.SyncCacheUserName, item.SyncCachePassword, item.IsSyncDependencyEncrypted, false);
                }
            }
        }
        private bool IsOperationValid(Runtime.DatasourceProviders.WriteOperation operation)
        {
            // Used only by the single-operation path. The bulk path checks item types instead.
            return operation.OperationType == WriteOperationType.Delete || operation.ProviderItem != null;
        }

        #region Private Members
        /// <summary>
        /// Set only by Init and used by every reconnect in CheckOrInitialize.
        /// </summary>
        private string _serverCacheId;
        private bool _isInProc;
        /// <summary>
        /// One connection shared by all writes through this instance. Each write sets its
        /// InternalSerializationEnabled, and CheckOrInitialize replaces it when disconnected.
        /// </summary>
        private Cache _sourceCache;

        /// <summary>
        /// Start null and are filled by InitializeSyncCache from the first item that carries them.
        /// </summary>
        private string _user_id, _pass_word;
        private bool _isEncrypted;
        private SyncCache _syncCache;

        /// <summary>
        /// Internal serialization is enabled only when both this flag and _isInProc are true.
        /// </summary>
        private bool _isObjectDataFormat;
        #endregion


    }
}
