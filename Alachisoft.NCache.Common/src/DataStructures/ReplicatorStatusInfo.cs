using System;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>The role a bridge gives the replicator of a cache.</summary>
    [Serializable]
    public class ReplicatorStatusInfo
    {
        public bool IsActive { get; set; }
    }
}
