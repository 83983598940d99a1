using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// What a clustered topology tells the caching modules of its cache. The modules' own bucket
    /// distribution, transfer and statistics stand under CLUSTER_LAYER, which this build leaves
    /// out: a module here keeps its state on the member it runs on, so it hears of members and
    /// clients, and has no buckets to lock, count or hand over.
    /// </summary>
    public partial class Cache
    {
        /// <summary>The modules this cache loaded.</summary>
        private IEnumerable<CachingModule> LoadedModules()
        {
            CachingModuleManager manager = _context.CachingModuleManager;
            if (manager == null || _configuration.Modules?.ExternalModules == null) yield break;
            foreach (Config.Dom.Module configured in _configuration.Modules.ExternalModules)
            {
                CachingModule module = manager.GetModule(configured.ModuleName);
                if (module != null) yield return module;
            }
        }

        internal void OnModuleMemberJoined(Address address, NodeIdentity identity)
        {
            foreach (CachingModule module in LoadedModules()) module.OnMemberJoined(address, identity);
        }

        internal void OnModuleMemberLeft(Address address, NodeIdentity identity)
        {
            foreach (CachingModule module in LoadedModules()) module.OnMemberLeft(address, identity);
        }

        /// <summary>The clients that were connected only to a member that left are gone for the modules too.</summary>
        internal void OnModuleClientsDisconnected(List<string> clients)
        {
            foreach (CachingModule module in LoadedModules())
                foreach (string client in clients) module.OnClientDisConnected(client);
        }

        /// <summary>A member has ended a module's bucket transfer from this one; modules transfer no buckets in this build.</summary>
        internal void SignalEndOfModuleStateTxfr(string moduleName, Address requestingNode)
        {
        }

        /// <summary>Takes a member's module bucket counts; modules keep no buckets in this build.</summary>
        internal void UpdateModuleBucketsStats(NodeInfo node)
        {
        }

        internal void UpdateModuleStatistics()
        {
        }

        /// <summary>Locks module buckets for a member that pulls them; with no module buckets in this build, none is locked.</summary>
        internal Hashtable LockModuleBucketPOR(object info)
        {
            return new Hashtable();
        }
    }
}
