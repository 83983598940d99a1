using System;
using Alachisoft.NCache.Common.Stats;

namespace Alachisoft.NCache.Bridging
{
    /// <summary>What a cache connected to the bridge asks of it besides its operations: the bridge's time and a state transfer.</summary>
    public partial class Bridge
    {
        private TimeServer _timeServer;

        /// <summary>The bridge's clock, set from this machine's time when first read; its current time runs on from there.</summary>
        public HPTime GetCurrentBridgeTime()
        {
            lock (this)
            {
                if (_timeServer == null)
                {
                    _timeServer = new TimeServer();
                    _timeServer.Initialize();
                    _timeServer.SetServerTime(HPTime.Now);
                }
                return _timeServer.GetTime();
            }
        }

        /// <summary>
        /// A connected cache (<paramref name="cacheId"/>, name with its alias, of the run
        /// <paramref name="uniqueCacheId"/>) asks for a state transfer: its state goes to the
        /// bridge's first other cache, as <see cref="StartStateTransfer"/> starts it.
        /// </summary>
        public void InitiateStateTransfer(string uniqueCacheId, string cacheId)
        {
            string targetCache = null;
            lock (_operationReplicators)
            {
                foreach (BridgeReplicator replicator in _operationReplicators.Values)
                {
                    if (!replicator.TargetCacheNameWithAlias.Equals(cacheId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        targetCache = replicator.TargetCacheNameWithAlias;
                        break;
                    }
                }
            }
            if (targetCache == null)
                throw new Runtime.Exceptions.ManagementException("Bridge has no other cache for \"" + cacheId + "\" to transfer its state to.");
            if (NCacheLog != null)
                NCacheLog.CriticalInfo("Bridge.InitiateStateTransfer", "cache \"" + cacheId + "\" (" + uniqueCacheId + ") asked for a state transfer to \"" + targetCache + "\".");
            StartStateTransfer(cacheId, targetCache);
        }
    }
}
