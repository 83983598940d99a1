/*
 * Four caching-module message codes are handed to the cache root, and whatever it returns is the
 * reply; each operand except the lock call's is cast to an object array first.
 */
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal abstract partial class PartitionedCommonBase
    {
        /// <summary>Runs the calls of the other members' caching modules (see ClusterCacheBase.Modules); the rest as a clustered cache does.</summary>
        public override object HandleClusterMessage(Address src, Function func)
        {
            switch ((OpCodes)func.Opcode)
            {
                case OpCodes.ModuleCall:
                    // Only the module call passes on the sender's address; replication gets the
                    // operand alone.
                    return _context.CacheRoot.HandleModuleCall(src, (object[])func.Operand);
                case OpCodes.ModuleOperationReplication:
                    return _context.CacheRoot.HandleModuleOperationReplication((object[])func.Operand);
                case OpCodes.ProxyCommand:
                    // Passes this member's own cluster address, not the sender's src.
                    return _context.CacheRoot.HandleModuleProxyCommand(Cluster.LocalAddress, (object[])func.Operand);
                case OpCodes.LockUnlockMutipleForModule:
                    // The operand goes through uncast, unlike the three cases above.
                    return _context.CacheRoot.LockModuleBucketPOR(func.Operand);
            }
            return base.HandleClusterMessage(src, func);
        }
    }
}
