using System.Collections.Generic;
using Alachisoft.NCache.Extensibility.Module;

namespace Alachisoft.NCache.Caching.Topologies
{
    public abstract partial class CacheBase
    {
        /// <summary>The caching modules that asked to hear about the cache's data, by module name.</summary>
        internal Dictionary<string, IModuleDataChangeListener> ModuleDataChangeListeners { get; } = new Dictionary<string, IModuleDataChangeListener>();

        public virtual void RegisterModuleDataChangeListener(string moduleName, IModuleDataChangeListener listener)
        {
            lock (ModuleDataChangeListeners)
                ModuleDataChangeListeners[moduleName] = listener;
        }

        /// <summary>A cache kept by one member has no other to hand a module's operation to.</summary>
        internal virtual void ReplicateModuleOperation(string moduleName, byte[] operationBytes)
        {
        }

        /// <summary>A cache kept by one member moves no module buckets.</summary>
        internal virtual bool IsModuleUnderStateTransfer(string moduleName)
        {
            return false;
        }

        /// <summary>A cache kept by one member spreads no keys.</summary>
        internal virtual Common.Extensibility.Client.RPC.PartitioningStrategy GetPartitioningStrategy()
        {
            return null;
        }

        internal virtual bool RequiresReplication => false;

        internal bool IsStartedAsMirror => _context.IsStartedAsMirror;
    }
}
