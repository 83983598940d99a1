using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Events;
using System.Threading;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Tracing;
using Alachisoft.NCache.Caching.Events;
using System.Diagnostics;

namespace Alachisoft.NCache.Cache.Caching.Topologies.Local
{
    /// <summary>
    /// Manages dataset changes(added, updated,removed) notification for clients.
    /// Clients poll for changed data(keys). Key is deltered out if changed by the polling client.
    /// 
    /// It uses the PullBaseNotificationManager class to poll server for notification changes.
    /// 
    /// key : added/update - updated key added to updated list, removed key if added
    /// key : remove - updated key added to removed list, updated key removed from updated list, removed key removed from added list
    /// key : cleared : key for any item changed not avaiable
    /// key : clear : added and updated list cleared, removed key added with value clear
    /// 
    /// </summary>
    internal class PullBaseDatasetNotificationManager : PullBaseNotificationManagerBase
    {
        /// <summary>
        /// List of all dataset registereds 
        /// </summary>
        HashSet<string> _registeredTypes;

        /// <summary>
        /// List of all clients registered
        /// </summary>
        HashSet<string> _clients;

        /// <summary>
        /// Last completed poll time per client id. CleanDeadClients uses it to drop clients that
        /// stopped polling.
        /// </summary>
        HashVector<string /*OperationId*/, HPTime /*Time*/> _clientsLastPollTime;

        /// <summary>
        /// Keys added for all clients
        /// </summary>
        HashVector<string, NotificationInfo> _addedKeys;
        /// <summary>
        /// Keys updated for all clients
        /// </summary>
        HashVector<string, NotificationInfo> _updatedKeys;
        /// <summary>
        /// Keys removed for all clients
        /// </summary>
        HashVector<string, NotificationInfo> _removedKeys;

        /// <summary>
        /// Change and notify times of this instance.
        /// </summary>
        private HPTime _lastNotifyTime = HPTime.Now;
        private HPTime _lastChangeTime = HPTime.Now;

        /// <summary>
        /// Per client: pollId mapped to the result returned for it. Only the latest poll's result
        /// is held.
        /// </summary>
        IDictionary<string, HashVector<int, PollingResult>> lastPollResult = new Dictionary<string, HashVector<int, PollingResult>>();

        public int lastPollId = 0;
        private ClientCacheEventSource Tracer { get; set; }

        /// <summary>
        /// Constructor. Initializes data structures, variables, and threads.
        /// 
        /// Creates variables to maintain poll request response. 
        /// Creates poll request thread in the background. 
        /// 
        /// Reads the new register types list and registers it.
        /// 
        /// </summary>
        /// <param name="listner">Callback response for the poll request</param>
        /// <param name="types">Registered types for notification</param>
        public PullBaseDatasetNotificationManager(ICacheEventsListener listner, ILogger logger, RefDataset[] types)
        {
            // Converts seconds to the milliseconds used by Monitor.Wait.
            _pollRequestInterval = ServiceConfiguration.NotificationEventInterval * 1000;
            // Dead-client interval in milliseconds: 300000 ms is five minutes.
            _deadClientInterval = 300000;

            Tracer = CachingTracer.ClientCacheLog;
            //Initializes the members with empty list of targets and keys registered.
            _registeredTypes = new HashSet<string>();
            _addedKeys = new HashVector<string, NotificationInfo>();
            _updatedKeys = new HashVector<string, NotificationInfo>();
            _removedKeys = new HashVector<string, NotificationInfo>();

            _clients = new HashSet<string>();
            _clientsLastPollTime = new HashVector<string, HPTime>();

            _listner = listner;

            //Create I/P request sending thread
            _pollRequestThread = new Thread(new ThreadStart(SendPollRequestTask));
            _pollRequestThread.Name = "PullRequestThread";
            _pollRequestThread.IsBackground = true;
            _pollRequestThread.Start();

            _logger = logger;
            //registers the types to be tracked for notifications.
            if (types != null)
            {
                // Duplicate type names are registered once.
                foreach (RefDataset typename in types)
                {
                    if (!_registeredTypes.Contains(typename.TypeName))
                    {
                        if (Tracer.IsCriticalEnabled)
                        {
                            Tracer.DatasetRegistered(typename.TypeName, "");
                        }
                        _registeredTypes.Add(typename.TypeName);
                    }
                }
            }
            // Tracing can be switched on later, so the current types, clients and list sizes are
            // logged at that moment.
            Tracer.EventSourceEanbleEvent += OnTracingEnabled;
        }
       
        private void OnTracingEnabled()
        {
            if (Tracer.IsCriticalEnabled && _registeredTypes.Count>0)
            {
                    if (_registeredTypes != null && _registeredTypes.Count > 0)
                    {
                        foreach (string typename in _registeredTypes)
                        {
                            Tracer.RegisteredDataset(typename, "");
                        }
                    }
                    if (_clients != null)
                    {
                        foreach (string clientCache in _clients)
                        {
                            Tracer.RegisteredClientCache(clientCache, "");
                        }
                    }
                    Tracer.InfoLog("OnTracingEnabled", $"[added_items: {_addedKeys.Count} , updated_items: {_updatedKeys.Count}, removed: {_removedKeys.Count}]");
            }

        }

        /// <summary>
        /// Registers new types to track for changes by the registered client.
        /// </summary>
        /// <param name="clientId">Client id</param>
        /// <param name="types">Types to track</param>
        /// <returns>true, if the client id is registered; false, if this a new client.</returns>
        public bool RegisterTypeNotification(string clientId, RefDataset[] types)
        {
            // Registered types are shared by all clients. A type registered by one client is
            // tracked for every client.
            lock (this)
            {
                bool isClientRegistered = true;
                if (!_clients.Contains(clientId))
                {
                    if (Tracer.IsCriticalEnabled)
                    {
                        Tracer.ClientCacheConnected(clientId, "");
                    }
                    _clients.Add(clientId);

                    if (!_clientsLastPollTime.ContainsKey(clientId))
                    {
                        // A new client's poll time starts at registration, so it has a full
                        // dead-client interval before its first poll is required.
                        _clientsLastPollTime.Add(clientId, HPTime.Now);
                    }
                    isClientRegistered = false;
                }
                //registers the types to be tracked for notifications.
                if (types != null)
                {
                    foreach (RefDataset typename in types)
                    {
                        if (!_registeredTypes.Contains(typename.TypeName))
                        {
                            if (Tracer.IsCriticalEnabled)
                            {
                                Tracer.DatasetRegistered(typename.TypeName, "");
                            }
                            _registeredTypes.Add(typename.TypeName);
                        }
                    }
                }
                // Returns false only for a client seen for the first time.
                return isClientRegistered;
            }
        }

        /// <summary>
        /// Polling response 
        /// 
        /// Generates polling response data accumulated in the added,update and removed structures. 
        /// The changed by the polling client is filtered out.
        ///
        /// The changed key is removed from the client entry in the added, update or removed list structures.
        /// 
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        public override PollingResult Poll(string clientId, int pollId = 0)
        {
            Stopwatch totalTimeWatch = Stopwatch.StartNew();
            Stopwatch selectionTimeWatch = null;

            if (Tracer.IsDebugEnabled)
            {
                Tracer.PollStart(clientId, $"[added_items: {_addedKeys.Count} , updated_items: {_updatedKeys.Count} , removed_items: {_removedKeys.Count}]");
            }
            PollingResult result = null;

            HashVector<int, PollingResult> lastClientPollResults = null;

            // Results are cached per client by pollId because FilterKeys consumes what it returns.
            // A repeated poll with the same pollId gets the same keys again instead of an empty
            // result. A new pollId discards the cached result and fetches fresh changes.
            lock (this)
            {
                if (lastPollResult.TryGetValue(clientId, out lastClientPollResults) && lastClientPollResults != null)
                {
                    if (lastClientPollResults.TryGetValue(pollId, out result)) 
                    {
                        if (result != null) 
                        {
                            return result;
                        }
                    }
                    else
                    {
                        lastPollResult[clientId] = null;
                    }
                }
            }

            lock (this)
            {
                selectionTimeWatch = Stopwatch.StartNew();

                if (!_clients.Contains(clientId))
                {
                    if (Tracer.IsErrorEnabled)
                    {
                        Tracer.ErrorLog("Poll", "client cache(" + clientId + ") not regisered");
                    }
                    // An unknown client gets an empty result that is not cached, and its poll time
                    // is not stamped.
                    return new PollingResult();
                }

                //fetch the keys, skipping the keys updated by the client polling


                result = GetChangedKeys(clientId);

            }

            // Only the latest pollId's result is kept per client, so only the most recent poll can
            // be repeated.
            HashVector<int, PollingResult> hashVal = new HashVector<int, PollingResult>();
            
            hashVal.Add(pollId, result);

            lock (this)
            {
                lastPollResult[clientId] = hashVal;
            }
            
            if (Tracer.IsDebugEnabled)
            {
                Tracer.PollStop(clientId, $"[items_added: {result.AddedKeys.Count}] , items_updated: {result.UpdatedKeys.Count} ,items_removed: {result.RemovedKeys.Count}] , selection_time(ms): {selectionTimeWatch.Elapsed.TotalSeconds}" +
                                                                    $"  total_time_taken(ms): {totalTimeWatch.Elapsed.TotalMilliseconds} pollId {pollId} ]");
            }

            if (Tracer.IsInfoEnabled)
            {Tracer.Poll(clientId,
                $"[items_added: {result.AddedKeys.Count}] , items_updated: {result.UpdatedKeys.Count} ,items_removed: {result.RemovedKeys.Count}] , selection_time(ms): {selectionTimeWatch.Elapsed.TotalSeconds}  total_time(ms): {totalTimeWatch.Elapsed.TotalMilliseconds}]");
            }

            return result;
        }

        /// <summary>
        /// Iterates through the added, updated and remove list.
        /// Skips the entries that are updated by the polling client.
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private PollingResult GetChangedKeys(string clientId)
        {
            PollingResult result = new PollingResult();

            HPTime now = HPTime.Now;

            //fill added items
            lock (_addedKeys)
            {
                result.AddedKeys = FilterKeys(clientId, _addedKeys);
            }

            //fill updated
            lock (_updatedKeys)
            {
                result.UpdatedKeys = FilterKeys(clientId, _updatedKeys);
            }
            //fill removed
            lock (_removedKeys)
            {
                result.RemovedKeys = FilterKeys(clientId, _removedKeys);

            }
            lock (this)
            {
                // Poll time is stamped after the keys are taken. CleanDeadClients compares it with
                // the start of its cycle.
                _clientsLastPollTime[clientId] = now;
            }
            return result;
        }

        /// <summary>
        /// Filters out the keys for the client polling. 
        /// 
        /// Deletes the client entry from the list.
        /// 
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="keysList"></param>
        /// <returns></returns>
        private ClusteredList<string> FilterKeys(string clientId, HashVector<string, NotificationInfo> keysList)
        {
            ClusteredList<string> result = new ClusteredList<string>();
            List<string> emptiedKeys = new List<string>();
            
            IDictionaryEnumerator ide = keysList.GetEnumerator();
            while (ide.MoveNext())
            {
                string key = ide.Key as string;
                NotificationInfo info = (NotificationInfo)ide.Value;

                // A key goes to the polling client only if another client made the change and this
                // client is still in the entry's pending set. Taking the key removes the client
                // from that set, so each client gets each change at most once. Changes a client
                // made itself stay pending for the others.
                if (info.UpdatedBy != clientId && info.Clients.Contains(clientId))//skip key is it is the client for whom the changed is being polled
                {
                    result.Add(key);

                    // When the polling client was the last one waiting, the whole entry is dropped
                    // instead of leaving an empty pending set.
                    if (keysList[key].Clients.Count > 1)
                    {
                        keysList[key].Clients.Remove(clientId);
                    }
                    else
                    {
                        emptiedKeys.Add(key);
                    }
                }
            }

            foreach (string key in emptiedKeys)
            {
                keysList.Remove(key);
            }

            return result;
        }

        /// <summary>
        /// Thread method for sending poll requests to all the registered clients
        /// 
        /// Pull events are sent to registered clients forever or untill the thread is interrupeted.
        /// </summary>
        private void SendPollRequestTask()
        {
            try
            {
                //number of interval after which client cache last poll time should be checked
                float maxIntervalCountToCheckLastDeadclientTime = _deadClientInterval / (float)_pollRequestInterval;

                HPTime lastDeadClientTimeCheck = HPTime.Now;

                bool checkdeadClient = false;
                while (!_isDisposing)
                {
                    try
                    {
                        // The counter is a float so it compares against the fractional interval
                        // count and a partial interval rounds up.
                        for (float currentIntervalCount = 0; currentIntervalCount < maxIntervalCountToCheckLastDeadclientTime; currentIntervalCount++)
                        {
                            checkdeadClient = true;

                            if (_isDisposing) break;

                            SendPollRequest();
                            
                            lock (this)
                            {
                                // Monitor.Wait releases the lock on this while waiting, so
                                // registrations, polls and key changes can proceed between poll
                                // requests.
                                Monitor.Wait(this, _pollRequestInterval);
                            }
                        }

                        if (checkdeadClient)
                        {
                            //check dead clients after every dead client interval
                            CleanDeadClients(lastDeadClientTimeCheck);
                        }

                        // The next cycle measures from here, so a client must poll at least once
                        // per cycle to stay registered.
                        lastDeadClientTimeCheck = HPTime.Now;
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception e)
            {
                NCacheLog.Error("PullBasedDatasetNotificationManager.SendPollRequest", e.ToString());
            }
        }

        private void SendPollRequest()
        {
            if (_listner != null)
            {
                //Check if any dataset changes have been made from last poll interval
                if (IsDatasetModified())
                {
                    List<string> clients;
                    lock (this)
                    {
                        clients = _clients.ToList();
                    }
                    foreach (string clientId in clients)
                    {
                        _listner.OnPollNotify(clientId, -1, EventTypeInternal.PollRequestEvent);
                    }
                    // Later changes stamp _lastChangeTime after this time, which triggers the next
                    // notification.
                    _lastNotifyTime = HPTime.Now;
                    if (Tracer.IsDebugEnabled)
                    {
                        Tracer.DebugLog("SendPollNotification", $"notified client caches [{_clients.Count}]");

                    }
                    
                }
            }
        }
        /// <summary>
        /// Checks if dataset has been modified since the last notification by Pull thread
        /// </summary>
        /// <returns></returns>
        private bool IsDatasetModified()
        {
            // Uses >= so that a change stamped at the same time as the last notification still
            // counts as a modification.
            if (_lastChangeTime.CompareTo(_lastNotifyTime) >= 0)
                return true;
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Called when key is updated
        /// </summary>
        /// <param name="key"></param>
        /// <param name="oldType"></param>
        /// <param name="type"></param>
        /// <param name="isUseroperation"></param>
        /// <param name="clientId"></param>
        public void KeyUpdated(string key, string oldType, string type, bool isUseroperation, string clientId)
        {
            lock (this)
            {
                if(oldType == null && type == null)
                {
                    return;
                }

                // An update counts as an update when the type is unchanged, or when the key moves
                // into a registered type from null, from an unregistered type or from another
                // registered type. Any other type change is reported as a removal under the old
                // type.
                bool isMatch = oldType == type;

                if (!isMatch)
                {
                    if (oldType == null && _registeredTypes.Contains(type))
                    {
                        isMatch = true;
                    }

                    if (_registeredTypes.Contains(type) && _registeredTypes.Contains(oldType))
                    {
                        isMatch = true;
                    }
                    if (!_registeredTypes.Contains(oldType) && _registeredTypes.Contains(type))
                    {
                        isMatch = true;
                    }
                }


                if (isMatch)
                {
                    // With an unchanged type that is not registered, nothing is recorded.
                    if (_registeredTypes.Contains(type))
                    {
                        NotificationInfo info = new NotificationInfo();
                        info.UpdatedBy = clientId;
                        // The pending set is a copy of the clients connected now. Clients that
                        // register later never receive this change.
                        info.Clients = new HashSet<string>(_clients.ToList());

                        // Re-adding the entry resets the pending set and UpdatedBy to the latest
                        // change. A client that had not yet polled the earlier update still gets
                        // the key once.
                        if(_updatedKeys.ContainsKey(key))
                        {
                            _updatedKeys.Remove(key);
                        }
                        _updatedKeys.Add(key, info);
                        // An update supersedes a pending add, so clients see only the update.
                        if (_addedKeys.ContainsKey(key))
                        {
                            _addedKeys.Remove(key);
                        }
                        _lastChangeTime = HPTime.Now;
                        if (Tracer.IsDebugEnabled)
                        {
                            Tracer.ItemUpdated(key, $"[type: {type} , updated_by: {clientId} client_caches: {info.Clients.Count} , added_count: {_updatedKeys.Count} , user_op : {isUseroperation} ]");
                        }
                    }

                }
                else
                {
                    // The removal is recorded without the updater's id, so the updating client is
                    // not filtered out. KeyRemoved ignores it when isUseroperation is false or
                    // when oldType is not registered.
                    KeyRemoved(key, oldType, isUseroperation, string.Empty);
                }
            }

        }

        /// <summary>
        /// Called when key is removed
        /// </summary>
        /// <param name="key"></param>
        /// <param name="type"></param>
        /// <param name="isUserOperation"></param>
        /// <param name="clientId"></param>
        public void KeyRemoved(string key, string type, bool isUserOperation, string clientId)
        {
            lock (this)
            {
                // Changes that are not user operations are never recorded as removals.
                if (!isUserOperation)
                {
                    return;
                }

                if (_registeredTypes.Contains(type))
                {                  
                    NotificationInfo info = new NotificationInfo();
                    info.UpdatedBy = clientId;
                    info.Clients = new HashSet<string>(_clients.ToList());
                    if (_removedKeys.ContainsKey(key))
                    {
                        _removedKeys.Remove(key);
                    }

                    // A removal supersedes pending adds and updates of the same key.
                    _removedKeys.Add(key, info);
                    if (_updatedKeys.ContainsKey(key))
                    {
                        _updatedKeys.Remove(key);
                    }

                    if (_addedKeys.ContainsKey(key))
                    {
                        _addedKeys.Remove(key);
                    }

                    _lastChangeTime = HPTime.Now;

                    if (Tracer.IsDebugEnabled)
                    {
                        Tracer.ItemRemoved(key, $"[type: {type} , updated_by: {clientId} client_caches: {info.Clients.Count} , removed_count: {_removedKeys.Count} , user_op : {isUserOperation} ]");
                    }
                }
            }
        }

        /// <summary>
        /// Called when key is added
        /// </summary>
        /// <param name="key"></param>
        /// <param name="type"></param>
        /// <param name="isUserOperation"></param>
        /// <param name="clientId"></param>
        public void KeyAdded(string key, string type, bool isUserOperation, string clientId)
        {
            lock (this)
            {
                // Additions are recorded only while at least one client is connected.
                if (_registeredTypes.Contains(type) && _clients.Count > 0)
                {
                    NotificationInfo info = new NotificationInfo();
                    info.UpdatedBy = clientId;
                    info.Clients = new HashSet<string>(_clients.ToList());

                    if (_addedKeys.ContainsKey(key))
                    {
                        _addedKeys.Remove(key);
                    }
                    _addedKeys.Add(key, info);
                    // The removed entry is left in place, so a key removed and then re-added is
                    // reported as both removed and added.
                    if (_updatedKeys.ContainsKey(key))
                    {
                        _updatedKeys.Remove(key);
                    }

                    _lastChangeTime = HPTime.Now;

                    if (Tracer.IsDebugEnabled)
                    {
                        Tracer.ItemAdded(key, $"[type: {type} , updated_by: {clientId} client_caches: {info.Clients.Count} , added_count: {_addedKeys.Count}  , user_op : {isUserOperation} ]");
                    }
                }
            }
        }


        /// <summary>
        /// Unregisters new types to track for changes by the registered client.
        /// </summary>
        /// <param name="type">Types to remove</param>
        private void UnregisterType(string type)
        {
            lock (this)
            {
                if (_registeredTypes.Contains(type))
                {
                    _registeredTypes.Remove(type);
                    if (Tracer.IsCriticalEnabled)
                    {
                        Tracer.DatasetUnregistered(type, "");
                    }
                }
            }
        }
        /// <summary>
        /// Unregisters types to track for changes by the client(client id).
        /// </summary>
        public void UnRegisterTypeBaseNotification(string clientId, string type)
        {
            if (clientId == null)
                return;

            lock (this)
            {
                if (!_clients.Contains(clientId))
                    return;

                // Removes the type for all clients, not only for the caller. The caller must be a
                // registered client.
                if (_registeredTypes.Contains(type))
                {
                    if (Tracer.IsCriticalEnabled)
                    {
                        Tracer.DatasetUnregistered(type, "");
                    }
                    _registeredTypes.Remove(type);
                }
            }
        }

        public override void RemoveClient(string clientId)
        {
            if (clientId == null)
                return;
            lock (this)
            {
                if (_clients.Contains(clientId))
                {
                    if (Tracer.IsCriticalEnabled)
                    {
                        Tracer.ClientCacheDisconnected(clientId, "");
                    }
                    _clients.Remove(clientId);
                }
                if (lastPollResult.ContainsKey(clientId))
                {
                    lastPollResult.Remove(clientId);
                }
                if (_clientsLastPollTime.ContainsKey(clientId))
                {
                    _clientsLastPollTime.Remove(clientId);
                }
            }

            // Each list loses this client from every pending set. Entries no client is waiting for
            // any more are deleted.
            lock (this)
            {
                RemoveFromKeyList(_addedKeys, clientId, "new_items");
                RemoveFromKeyList(_updatedKeys, clientId, "updated_items");
                RemoveFromKeyList(_removedKeys, clientId, "removed_items");
            }
        }

        private void RemoveFromKeyList(HashVector<string, NotificationInfo> list, string clientId, string listType)
        {
            List<string> removedKeys = new List<string>();

            int affected = 0;
            foreach (string key in list.Keys)
            {
                NotificationInfo info = list[key];
                if (info.Clients.Remove(clientId))
                {
                    affected++;
                }

                // Entries whose pending set was already empty are deleted too, not only those this
                // client emptied.
                if (info.Clients.Count == 0)
                {
                    removedKeys.Add(key);
                }
            }

            // Keys are deleted after enumeration, because the list cannot change while its keys
            // are being enumerated.
            foreach (string key in removedKeys)
            {
                list.Remove(key);
            }

            if (Tracer.IsInfoEnabled)
            {
                Tracer.InfoLog("RemoveFromKeyList", $"[client_cache: {clientId} , list_type: {listType} , affected_keys : {affected} , removed_keys: {removedKeys.Count}]");
            }
        }

        public override void ClearCache(bool raisenotification)
        {
            lock (this)
            {
                // All pending changes are discarded for every client.
                _removedKeys.Clear();
                _updatedKeys.Clear();
                _addedKeys.Clear();
            }
            if (raisenotification)
            {
                lock (this)
                {
                    HashSet<string> list = new HashSet<string>(_clients.ToList());
                    // The clear marker goes in the updated list with UpdatedBy null, so no client
                    // is filtered out. It is the only entry, because the lists were emptied just
                    // before. With raisenotification false, clients receive no clear marker.
                    _updatedKeys.Add(_clearKey, new NotificationInfo(list, null));
                }
            }
        }

        public IList<string> GetAllClientCachesList()
        {
            lock (this)
            {
                if (Tracer.IsInfoEnabled)
                {
                    Tracer.InfoLog("Here to get the list  of the Client caches ", $"[returned client_cache:{_clients.Count} ]");
                }
                if (_clients != null && _clients.Count > 0)
                {
                    return _clients.ToList();
                }
                // Returns null rather than an empty list when no client is connected.
                return null;
            }
        }

        private void CleanDeadClients(HPTime lastDeadClientTimeCheck)
        {
            try
            {
                //it is assumed that lastDeadCheckTime is lesser than what is called lastTimeInterval
                lock (this)
                {
                    // Iterates over a copy because RemoveClient removes from _clients. The nested
                    // lock on this in RemoveClient is allowed since Monitor locks are re-entrant.
                    foreach (string clientId in _clients.ToList())
                    {
                        if (_clientsLastPollTime.ContainsKey(clientId) && _clientsLastPollTime[clientId] != null &&
                            _clientsLastPollTime[clientId].CompareTo(lastDeadClientTimeCheck) < 0)
                        {
                            //this shouldn't thrw exception in case of multiple removals
                            RemoveClient(clientId);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                NCacheLog.Error("PullBaseDatasetNotificationManager.CleanDeadClients()", " Exception: " + exc?.ToString());
            }
        }
    }
}
