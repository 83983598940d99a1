namespace Alachisoft.NCache.Management.StateTransfer
{
    /// <summary>What happens to a node of a cache whose module index map is built again: it joins or it leaves.</summary>
    public enum ClusterActivity
    {
        Startup,
        Shutdown
    }
}
