using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NGroups;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NGroups.Util;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The calls a caching module makes on the other members of its clustered cache: its bucket
    /// transfer, its map and its operations. Each travels as <see cref="OpCodes.ModuleCall"/> with
    /// the call's name and the module's name first, and runs on the member through
    /// <see cref="Cache.HandleModuleCall"/>.
    /// </summary>
    internal abstract partial class ClusterCacheBase
    {
        /// <summary>The members of the cluster now.</summary>
        public ArrayList ActiveServers => Cluster.ActiveServers;

        private Function ModuleCall(string call, string moduleName, params object[] args)
        {
            object[] operand = new object[args.Length + 2];
            operand[0] = call;
            operand[1] = moduleName;
            args.CopyTo(operand, 2);
            return new Function((byte)OpCodes.ModuleCall, operand, false);
        }

        private object SendModuleCall(Address dest, string call, string moduleName, params object[] args)
        {
            if (dest.Equals(Cluster.LocalAddress))
                return _context.CacheRoot.HandleModuleCall(dest, ModuleCall(call, moduleName, args).Operand as object[]);
            return Cluster.SendMessage(dest, ModuleCall(call, moduleName, args), GroupRequest.GET_FIRST, Priority.Normal);
        }

        private RspList MulticastModuleCall(string call, string moduleName, params object[] args)
        {
            ArrayList others = Cluster.ActiveServers;
            others.Remove(Cluster.LocalAddress);
            return Cluster.Multicast(others, ModuleCall(call, moduleName, args), GroupRequest.GET_ALL, false);
        }

        internal void RaiseModuleStateTransferStartedEvent()
        {
            _context.CacheRoot.OnModuleStateTransferStarted();
        }

        internal void RaiseModuleStateTransferCompletedEvent()
        {
            _context.CacheRoot.OnModuleStateTransferCompleted();
        }

        internal void RaiseBucketStateTransferCompletedEvent(ArrayList bucketIds)
        {
            _context.CacheRoot.OnModuleBucketsTransferred(bucketIds);
        }

        /// <summary>Takes the module's own state from the coordinator when this member is not it.</summary>
        internal void TransferModuleState(string moduleName, string version)
        {
            if (Cluster.IsCoordinator) return;
            byte[] state = SendModuleCall(Cluster.Coordinator, "GetState", moduleName) as byte[];
            if (state != null) _context.CacheRoot.SetModuleState(moduleName, state);
        }

        /// <summary>Asks the owner for the next chunk of a module's buckets.</summary>
        internal StateTxfrInfo TransferModuleBucket(Address owner, ArrayList bucketIds, Chunck chunck, byte transferType, int expectedTxfrId, string moduleName)
        {
            return SendModuleCall(owner, "TransferBucket", moduleName, bucketIds, chunck, transferType, expectedTxfrId, this is PartitionOfReplicasCacheBase) as StateTxfrInfo;
        }

        /// <summary>This member has its buckets: every member takes its bucket counts and settles the owners.</summary>
        internal void EndModuleStateTransfer(string moduleName)
        {
            _context.CacheRoot.HandleModuleCall(Cluster.LocalAddress, new object[] { "EndTransfer", moduleName, _stats?.LocalNode });
            MulticastModuleCall("EndTransfer", moduleName, _stats?.LocalNode);
        }

        /// <summary>Tells the member that served the buckets that this one is done with it.</summary>
        internal void SignalEndOfModuleStateTxfr(Address node, string moduleName)
        {
            Cluster.SendMessage(node, new Function((byte)OpCodes.SignalModulesStateTxfrEnd, moduleName, false), GroupRequest.GET_NONE, Priority.Normal);
        }

        /// <summary>Tells the owner that the buckets reached this member, so it drops the ones no longer its own.</summary>
        internal void AckModuleStateTransferCompleted(Address owner, ArrayList bucketIds, string moduleName)
        {
            SendModuleCall(owner, "AckTransfer", moduleName, bucketIds);
        }

        /// <summary>The buckets' data is on this member now: every member's module map says so.</summary>
        internal void ReleaseModuleBuckets(ArrayList bucketIds, string moduleName)
        {
            _context.CacheRoot.HandleModuleCall(Cluster.LocalAddress, new object[] { "ReleaseBuckets", moduleName, bucketIds });
            MulticastModuleCall("ReleaseBuckets", moduleName, bucketIds);
        }

        internal bool IsModuelBucketFunctional(Address owner, string moduleName, int bucketId)
        {
            return SendModuleCall(owner, "IsBucketFunctional", moduleName, bucketId) is bool functional && functional;
        }

        /// <summary>Sends this member's module map to the others and gathers theirs.</summary>
        internal IList<ServerDistributionInfo> AnnounceAndGetDistributionInfos(string moduleName, DistributionInfo distributionInfo)
        {
            List<ServerDistributionInfo> infos = new List<ServerDistributionInfo>();
            RspList replies = MulticastModuleCall("GetDistributionInfo", moduleName, distributionInfo);
            for (int i = 0; i < replies.size(); i++)
            {
                Rsp reply = (Rsp)replies.elementAt(i);
                if (reply.Received && reply.Value is ServerDistributionInfo info) infos.Add(info);
            }
            return infos;
        }

        /// <summary>Installs the module map on every other member.</summary>
        internal void SendDistributionMap(DistributionInfo distributionInfo, string moduleName)
        {
            MulticastModuleCall("InstallDistributionMap", moduleName, distributionInfo);
        }

        /// <summary>Runs a module's internal command on the target member.</summary>
        internal void ExecuteModuleOperation(Address targetNode, object[] arguments)
        {
            SendModuleCall(targetNode, "InternalCommand", null, arguments);
        }

        /// <summary>Hands a module's operation to the other members, which apply it as a replicated one.</summary>
        internal override void ReplicateModuleOperation(string moduleName, byte[] operationBytes)
        {
            MulticastModuleCall("Replicate", moduleName, operationBytes);
        }

        internal override bool IsModuleUnderStateTransfer(string moduleName)
        {
            RspList replies = MulticastModuleCall("IsUnderStateTransfer", moduleName);
            for (int i = 0; i < replies.size(); i++)
            {
                Rsp reply = (Rsp)replies.elementAt(i);
                if (reply.Received && reply.Value is bool busy && busy) return true;
            }
            return _context.CacheRoot.HandleModuleCall(Cluster.LocalAddress, new object[] { "IsUnderStateTransfer", moduleName }) is bool local && local;
        }

        internal override Common.Extensibility.Client.RPC.PartitioningStrategy GetPartitioningStrategy()
        {
            return CreatePartitioningStrategy();
        }

        /// <summary>A clustered cache with a replica member replicates its modules' operations.</summary>
        internal override bool RequiresReplication => Cluster.ActiveServers.Count > 1;
    }
}
