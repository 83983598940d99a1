using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// What a clustered topology tells the caching modules of its cache, and the calls the modules
    /// of other members make on this member's (see ClusterCacheBase.Modules).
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

        /// <summary>The clients that were connected only to a member that left, or that left this one, are gone for the modules too.</summary>
        public void OnModuleClientsDisconnected(List<string> clients)
        {
            foreach (CachingModule module in LoadedModules())
                foreach (string client in clients) module.OnClientDisConnected(client);
        }

        /// <summary>The loaded module of that name (the module's own name, as the other members send it).</summary>
        private CachingModule ModuleNamed(string moduleName)
        {
            return LoadedModules().FirstOrDefault(module => module.Name == moduleName);
        }

        /// <summary>A member has ended a module's bucket transfer from this one.</summary>
        internal void SignalEndOfModuleStateTxfr(string moduleName, Address requestingNode)
        {
            ModuleNamed(moduleName)?.SignalEndOfModuleStateTxfr(requestingNode);
        }

        /// <summary>Takes a member's module bucket counts into the modules' maps.</summary>
        internal void UpdateModuleBucketsStats(NodeInfo node)
        {
            foreach (CachingModule module in LoadedModules()) module.DistributionMgr.UpdateBucketStats(node.Statistics?.ModuleLocalBuckets, node.Address);
        }

        /// <summary>This member's modules count their buckets into its statistics, once it has them.</summary>
        internal void UpdateModuleStatistics()
        {
            if ((_context.CacheImpl as ClusterCacheBase)?.Stats?.LocalNode?.Statistics == null) return;
            foreach (CachingModule module in LoadedModules()) module.UpdateBucketStatistcs();
        }

        /// <summary>Locks a module's buckets for the member that pulls them: operand [buckets, owner, module name].</summary>
        internal Hashtable LockModuleBucketPOR(object info)
        {
            object[] args = (object[])info;
            return ModuleNamed((string)args[2])?.LockModuleBucketsPOR((ArrayList)args[0], (Address)args[1]);
        }

        /// <summary>Raised when a module's bucket map changed, with the module's name, for the clients that route by it.</summary>
        public event Action<string> ModuleHashmapChanged;

        internal void NotifyModuleClientHashmapChange(string moduleName)
        {
            ModuleHashmapChanged?.Invoke(moduleName);
        }

        internal void OnModuleStateTransferStarted()
        {
            foreach (CachingModule module in LoadedModules()) module.OnStateTransferStarted();
        }

        internal void OnModuleStateTransferCompleted()
        {
            foreach (CachingModule module in LoadedModules()) module.OnStateTransferCompleted();
        }

        internal void OnModuleBucketsTransferred(ArrayList bucketIds)
        {
            foreach (CachingModule module in LoadedModules())
                foreach (int bucketId in bucketIds) module.OnBucketTransferCompleted(bucketId);
        }

        internal void SetModuleState(string moduleName, byte[] state)
        {
            ModuleNamed(moduleName)?.SetModuleState(state);
        }

        /// <summary>A module's operation its coordinator replicated here: [module name, operation, context].</summary>
        internal object HandleModuleOperationReplication(object[] args)
        {
            ModuleNamed((string)args[0])?.OnModuleOperationReplication(args[1], args[2] as Common.Module.ModuleOperationContext);
            return null;
        }

        /// <summary>A client's module command another member forwarded here: [module name, version, client id, payload].</summary>
        internal List<byte[]> HandleModuleProxyCommand(Address local, object[] args)
        {
            return ModuleNamed((string)args[0])?.ProcessCommand((string)args[2], (List<byte[]>)args[3], local);
        }

        /// <summary>A client's command for a module of this cache, for the member <paramref name="destination"/> (this one when null).</summary>
        public List<byte[]> ExecuteModuleCommand(string moduleName, string clientID, List<byte[]> payload, Address destination)
        {
            CachingModule module = ModuleNamed(moduleName) ?? throw new Runtime.Exceptions.OperationFailedException("The cache '" + Name + "' has no module '" + moduleName + "'.");
            return module.ProcessCommand(clientID, payload, destination ?? (_context.CacheImpl as ClusterCacheBase)?.Cluster.LocalAddress);
        }

        /// <summary>Runs a module call another member made (ClusterCacheBase.Modules): [call, module name, arguments...].</summary>
        internal object HandleModuleCall(Address src, object[] args)
        {
            string call = (string)args[0];
            if (call == "InternalCommand")
            {
                foreach (CachingModule each in LoadedModules()) each.ProcessInternalCommand(null, (object[])args[2]);
                return null;
            }
            CachingModule module = ModuleNamed((string)args[1]);
            if (module == null) return null;
            switch (call)
            {
                case "GetState":
                    return module.GetModuleState();
                case "TransferBucket":
                    return module.TransferBucket((ArrayList)args[2], (Chunck)args[3], (byte)args[4], (int)args[5], src, (bool)args[6]).SerializablePayload;
                case "EndTransfer":
                    module.EndStateTransfer(args[2]);
                    return null;
                case "AckTransfer":
                    module.AckModuleStateTxfr((ArrayList)args[2], src, null);
                    return null;
                case "ReleaseBuckets":
                    module.ReleaseBuckets((ArrayList)args[2], src);
                    return null;
                case "IsBucketFunctional":
                    return module.IsBucketFunctional((int)args[2]);
                case "GetDistributionInfo":
                    return new ServerDistributionInfo { Address = module.CacheContext.LocalAddress, DistributionInfo = module.GetDistributionInfo(), IsMirror = module.CacheContext.IsStartedAsMirror };
                case "InstallDistributionMap":
                    module.InstallDistributionMap((DistributionInfo)args[2]);
                    return null;
                case "Replicate":
                    module.OnModuleOperationRecieved(args[2]);
                    return null;
                case "IsUnderStateTransfer":
                    return module.IsModuleUnderStateTransfer();
            }
            return null;
        }
    }
}
