/*
 * Identifies a partition by network address plus name; Equal treats two partitions as the same
 * only when both match.
 */
using Runtime = Alachisoft.NCache.Runtime;
using System;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Common.Extensibility.Client.RPC
{
    public class Partition
    {
        public Address Address { get; set; }
        public virtual string Name { get; set; }

        public bool Equal(Partition partition)
        {
            // The address comparison must return zero, and the names must be equal by ordinary
            // case-sensitive string equality.
            if (this.Address.compare(partition.Address) == 0 && this.Name.Equals(partition.Name))
            {
                return true;
            }
            return false;
        }
    }
}
