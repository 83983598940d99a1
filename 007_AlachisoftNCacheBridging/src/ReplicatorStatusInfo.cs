namespace Alachisoft.NCache.Bridging
{
    /// <summary>The role a bridge gives the replicator of a cache.</summary>
    public class ReplicatorStatusInfo
    {
        public bool IsActive { get; set; }
    }
}
