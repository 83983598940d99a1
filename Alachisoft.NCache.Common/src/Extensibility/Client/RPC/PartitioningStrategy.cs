/*
 * Abstract contract that maps a cache key to its destination partition, lists the partitions and
 * checks whether one exists.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Extensibility.Client.RPC
{
    public abstract class PartitioningStrategy
    {
        public abstract Partition GetDestinationPartition(string cacheKey);

        public abstract IEnumerable<Partition> GetAllPartitions();

        public abstract bool PartitionExists(Partition partition);

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual Partition GetCurrentPartition()
        {
            return null;
        }
    }
}
