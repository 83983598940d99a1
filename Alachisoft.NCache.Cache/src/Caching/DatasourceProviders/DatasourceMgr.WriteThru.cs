using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>
    /// The writing side of the backing source: the write-through providers by lower-cased name,
    /// and the writes that failed for a while and are retried in the background.
    /// </summary>
    public partial class DatasourceMgr
    {
        /// <summary>How long a write that asked to be retried waits before its next try.</summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

        private readonly Dictionary<string, WriteThruProviderMgr> _writers = new Dictionary<string, WriteThruProviderMgr>();
        private string _defaultWriter;
        private readonly Queue<DSWriteBehindOperation> _writeBehind = new Queue<DSWriteBehindOperation>();
        private Thread _writeBehindThread;
        private volatile bool _stopped;

        public bool IsWriteThruEnabled
        {
            get { return _writers.Count > 0; }
        }

        private void StartWriters(string cacheName, Writethru writethru)
        {
            if (writethru == null || !writethru.Enabled)
                return;
            foreach (Provider provider in writethru.Providers)
            {
                string name = provider.ProviderName.ToLower();
                _writers[name] = new WriteThruProviderMgr(cacheName, provider);
                if (provider.IsDefaultProvider || _defaultWriter == null)
                    _defaultWriter = name;
            }
        }

        private void StopWriters()
        {
            _stopped = true;
            lock (_writeBehind)
            {
                _writeBehind.Clear();
                Monitor.PulseAll(_writeBehind);
            }
            foreach (WriteThruProviderMgr writer in _writers.Values)
                writer.Dispose();
            _writers.Clear();
        }

        /// <summary>The provider of that name; the default one when no name is given.</summary>
        public WriteThruProviderMgr GetWriteThruProviderMgr(string providerName)
        {
            WriteThruProviderMgr writer;
            _writers.TryGetValue(string.IsNullOrEmpty(providerName) ? _defaultWriter : providerName.ToLower(), out writer);
            if (writer == null)
                throw new OperationFailedException("Write-through provider '" + providerName + "' is not configured for this cache.");
            return writer;
        }

        /// <summary>Writes the change of one item to the data source through the provider.</summary>
        public OperationResult WriteThru(string key, CacheEntry entry, OpCode opCode, string providerName, OperationContext operationContext)
        {
            return GetWriteThruProviderMgr(providerName).WriteThru(key, entry, opCode);
        }

        /// <summary>
        /// Writes the changes of the items; <paramref name="returnSet"/> gets, by key, the status of
        /// each write, and the results come back in the order of the keys.
        /// </summary>
        public OperationResult[] WriteThru(string[] keys, CacheEntry[] entries, Hashtable returnSet, OpCode opCode, string providerName, OperationContext operationContext)
        {
            OperationResult[] results = GetWriteThruProviderMgr(providerName).WriteThru(keys, entries, opCode);
            for (int i = 0; i < keys.Length; i++)
            {
                if (results[i] != null)
                    returnSet[keys[i]] = results[i].OperationStatus;
            }
            return results;
        }

        /// <summary>
        /// Loads the items of the keys from the provider into the cache; each one found goes into
        /// <paramref name="values"/> by key, and into <paramref name="entries"/> and
        /// <paramref name="flags"/> at its key's place.
        /// </summary>
        public void ResyncCacheItem(HashVector values, string[] keys, CacheEntry[] entries, BitSet[] flags, string providerName, OperationContext operationContext)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                CacheEntry entry;
                ResyncCacheItem(keys[i], out entry, ref flags[i], null, null, providerName, operationContext);
                entries[i] = entry;
                if (entry == null)
                    continue;
                CompressedValueEntry value = CompressedValueEntryFactory.CreateCompressedCacheEntry(_context.FakeObjectPool);
                value.Value = entry.Value;
                value.Flag = entry.Flag;
                value.Type = entry.Type;
                values[keys[i]] = value;
            }
        }

        /// <summary>Queues writes to be tried again in the background until the provider takes them.</summary>
        internal void WriteBehind(IEnumerable<DSWriteBehindOperation> operations)
        {
            lock (_writeBehind)
            {
                if (_stopped)
                    return;
                foreach (DSWriteBehindOperation operation in operations)
                    _writeBehind.Enqueue(operation);
                if (_writeBehindThread == null)
                {
                    _writeBehindThread = new Thread(RetryWrites) { IsBackground = true, Name = "Write-behind retries" };
                    _writeBehindThread.Start();
                }
                Monitor.PulseAll(_writeBehind);
            }
        }

        private void RetryWrites()
        {
            while (!_stopped)
            {
                DSWriteBehindOperation[] round;
                lock (_writeBehind)
                {
                    while (_writeBehind.Count == 0 && !_stopped)
                        Monitor.Wait(_writeBehind);
                    round = _writeBehind.ToArray();
                    _writeBehind.Clear();
                }

                List<DSWriteBehindOperation> again = new List<DSWriteBehindOperation>();
                foreach (DSWriteBehindOperation operation in round)
                {
                    OperationResult result;
                    try
                    {
                        result = operation.DsWriteOperation.Write();
                    }
                    catch (Exception e)
                    {
                        _context.NCacheLog.Error("DatasourceMgr.RetryWrites", "write of '" + operation.Key + "': " + e.Message);
                        again.Add(operation);
                        continue;
                    }
                    if (result != null && (result.OperationStatus == OperationResult.Status.RetryOperation || result.OperationStatus == OperationResult.Status.FailureRetry))
                        again.Add(operation);
                }

                if (again.Count == 0 || _stopped)
                    continue;
                Thread.Sleep(RetryInterval);
                WriteBehind(again);
            }
        }
    }
}
