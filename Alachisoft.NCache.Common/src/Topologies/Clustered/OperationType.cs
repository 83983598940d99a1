namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    /// <summary>
    /// What a node is asked to do with a merge judgment; sent as an Int32.
    /// </summary>
    public enum OperationType
    {
        Approve,
        Discard,
        Release
    }
}
