using System.Collections.Generic;
using Alachisoft.NCache.Cache.Caching.Topologies.Local;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common.Events;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Full-data client caches. On a cache whose client cache holds reference data types, the
    /// pull notification manager keeps, per registered client, the keys of those types added,
    /// updated and removed, and answers the client's polls. On a full-data client cache, the
    /// dataset sync manager loads and follows those types from the cache behind it.
    /// </summary>
    public partial class Cache
    {
        private PullBaseDatasetNotificationManager _datasetNotifications;
        /// <summary>The clients that polled this run of the cache.</summary>
        private readonly HashSet<string> _pollingClients = new HashSet<string>();

        private void StartDatasetSync()
        {
            if (_configuration.CacheType == "client-cache")
            {
                if (_configuration.ClientCacheSettings?.Type == "full-data" && _context.SyncCache != null)
                    _context.DatasetSyncManager = new DatasetCacheSyncManager(_context.SyncCache, this, _context, _configuration.SynchronizationInterval, _configuration.SynchronizationInterval * 1000);
            }
            else if (_configuration.RefDatasets?.RefDataset != null && _configuration.RefDatasets.RefDataset.Length > 0)
            {
                _datasetNotifications = new PullBaseDatasetNotificationManager(null, _context.NCacheLog, _configuration.RefDatasets.RefDataset);
            }
        }

        private void StopDatasetSync()
        {
            (_context.DatasetSyncManager as DatasetCacheSyncManager)?.Dispose();
            _datasetNotifications?.Dispose();
        }

        private static string ClientId(OperationContext operationContext)
        {
            return operationContext?.GetValueByField(OperationContextFieldName.ClientID) as string;
        }

        private void DatasetKeyAdded(object key, string type, OperationContext operationContext)
        {
            if (_datasetNotifications != null && type != null)
                _datasetNotifications.KeyAdded((string)key, type, true, ClientId(operationContext));
        }

        private void DatasetKeyInserted(object key, CacheInsResultWithEntry result, string type, OperationContext operationContext)
        {
            if (_datasetNotifications == null)
                return;
            if (result.Result == CacheInsResult.SuccessOverwrite)
                _datasetNotifications.KeyUpdated((string)key, result.Entry?.ObjectType, type, true, ClientId(operationContext));
            else if (type != null)
                _datasetNotifications.KeyAdded((string)key, type, true, ClientId(operationContext));
        }

        private void DatasetKeyRemoved(object key, CacheEntry removed, OperationContext operationContext)
        {
            if (_datasetNotifications != null && removed?.ObjectType != null)
                _datasetNotifications.KeyRemoved((string)key, removed.ObjectType, true, ClientId(operationContext));
        }

        /// <summary>The reference data types of the cache's full-data client caches; null when it has none.</summary>
        public RefDatasets ClientRefDatasets
        {
            get { return _configuration.RefDatasets; }
        }

        /// <summary>Registers a client's full-data client cache for the changes of the reference data types.</summary>
        public void RegisterDatasetNotifications(string clientId)
        {
            CheckRunning();
            _datasetNotifications?.RegisterTypeNotification(clientId, _configuration.RefDatasets.RefDataset);
        }

        /// <summary>
        /// The keys of the reference data types changed since the client last polled. The first
        /// poll of a client since the cache started is marked as such (a client cache that polled
        /// before loads its datasets again) and registers the client.
        /// </summary>
        public PollingResult PollDatasets(string clientId, int pollId)
        {
            CheckRunning();
            bool firstPollCall;
            lock (_pollingClients)
                firstPollCall = _pollingClients.Add(clientId);
            if (firstPollCall)
                RegisterDatasetNotifications(clientId);
            PollingResult result = _datasetNotifications == null ? new PollingResult() : _datasetNotifications.Poll(clientId, pollId);
            result.FirstPollCall = firstPollCall;
            return result;
        }

        public void RemoveDatasetClient(string clientId)
        {
            lock (_pollingClients)
                _pollingClients.Remove(clientId);
            _datasetNotifications?.RemoveClient(clientId);
        }

        /// <summary>The keys the cache holds of each reference data type.</summary>
        public IDictionary<string, IList<string>> GetDatasetsKeys(OperationContext operationContext)
        {
            CheckRunning();
            Dictionary<string, IList<string>> keys = new Dictionary<string, IList<string>>();
            foreach (RefDataset dataset in _configuration.RefDatasets?.RefDataset ?? new RefDataset[0])
                keys[dataset.TypeName] = new List<string>();
            EnumerationPointer pointer = new EnumerationPointer();
            while (true)
            {
                EnumerationDataChunk chunk = GetNextChunk(pointer, operationContext);
                if (chunk == null) break;
                if (chunk.Data != null)
                {
                    foreach (string key in chunk.Data)
                    {
                        CacheEntry entry = _context.CacheImpl.Get(key, operationContext);
                        IList<string> typeKeys;
                        if (entry?.ObjectType != null && keys.TryGetValue(entry.ObjectType, out typeKeys))
                            typeKeys.Add(key);
                    }
                }
                if (chunk.IsLastChunk || chunk.Pointer == null || chunk.Pointer.HasFinished) break;
                pointer = chunk.Pointer;
            }
            return keys;
        }
    }
}
