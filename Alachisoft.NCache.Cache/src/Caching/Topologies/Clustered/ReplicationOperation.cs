using System;
using System.Collections;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>One operation queued for a replica: its code and operand, its size, and the values that travel beside it.</summary>
    public class ReplicationOperation
    {
        /// <summary>A batch of operations sent to a replica.</summary>
        public const byte Replicate = (byte)ClusterCacheBase.OpCodes.ReplicateOperations;

        /// <summary>A caching module's operation within a batch.</summary>
        public const int ModuleOperation = (int)ClusterCacheBase.OpCodes.ModuleOperationReplication;

        public ReplicationOperation(DictionaryEntry data, int size, Array userPayLoad, long payLoadSize)
        {
            Data = data;
            Size = size;
            UserPayLoad = userPayLoad;
            PayLoadSize = payLoadSize;
        }

        /// <summary>The operation code (key) and its operand (value).</summary>
        public DictionaryEntry Data { get; }

        public int Size { get; }

        public Array UserPayLoad { get; }

        public long PayLoadSize { get; }
    }
}
