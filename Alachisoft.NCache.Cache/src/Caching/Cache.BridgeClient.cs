using System;
using System.Collections;
using Alachisoft.NCache.BridgeClient;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// A cache whose settings name a bridge sends its adds, updates, removes and clears to it,
    /// through its bridge replicator, which queues them and sends them in batches.
    /// </summary>
    public partial class Cache
    {
        private void StartBridgeReplicator()
        {
            BridgeConfig bridge = _configuration.Bridge;
            if (bridge == null) return;

            Hashtable servers = new Hashtable();
            foreach (Alachisoft.NCache.Cache.Config.Dom.BridgeServerInfo server in bridge.Servers)
                servers[server.ServerName] = new Hashtable { { "is-load-balancer", "False" } };
            Hashtable properties = new Hashtable();
            properties["id"] = bridge.Id;
            properties["environment"] = bridge.Environment;
            properties["port"] = Convert.ToString(bridge.Port);
            properties["server"] = servers;

            BridgeReplicator replicator = new BridgeReplicator(_context);
            replicator.Initialize(properties);
            replicator.SourceCache = _context.CacheImpl;
            replicator.Start();
            _context.BridgeReplicator = replicator;
        }

        private void StopBridgeReplicator()
        {
            BridgeReplicator replicator = _context.BridgeReplicator;
            _context.BridgeReplicator = null;
            if (replicator != null) replicator.Dispose();
        }

        /// <summary>Sends the cache's writes to the bridge given from now on, or to none when null: its replicator restarts.</summary>
        public void ApplyBridge(BridgeConfig bridge)
        {
            lock (_startStopMutex)
            {
                StopBridgeReplicator();
                _configuration.Bridge = bridge;
                if (_isRunning) StartBridgeReplicator();
            }
        }

        /// <summary>Queues the operation for the bridge: an item goes as a copy of its entry, its value the bytes its clients gave.</summary>
        private void ReplicateToBridge(BridgeOpCodes opCode, object key, CacheEntry entry)
        {
            BridgeReplicator replicator = _context.BridgeReplicator;
            if (replicator == null) return;

            CacheEntry data = null;
            int size = 0;
            if (entry != null)
            {
                object value = entry.Value;
                if (!(value is UserBinaryObject) && !(value is byte[]))
                {
                    BitSet flag = entry.Flag;
                    value = _socketServerDataService.GetClientData(value, ref flag, null);
                }
                if (value is byte[]) value = UserBinaryObject.CreateUserBinaryObject((byte[])value);
                data = entry.CloneWithoutValue();
                data.Value = value;
                size = (int)data.DataSize;
            }
            BridgeOperation operation = new BridgeOperation(opCode, key as string, data, size, replicator.UTCBasedHPClock.GetCurrentTime());
            if (opCode == BridgeOpCodes.ClearOperation)
                replicator.EnqueueOperation(operation, null);
            else
                replicator.EnqueueOperation(operation);
        }
    }
}
