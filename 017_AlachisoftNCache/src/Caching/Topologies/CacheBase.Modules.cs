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
    }
}
