namespace Alachisoft.NCache.Common.Module
{
    /// <summary>
    /// What a module call does, so a module can allow or refuse it while the cluster is not fully
    /// up.
    /// </summary>
    public enum OperationType
    {
        DataOperation,
        ManagementOperation,
        ReadSingle,
        WriteSingle
    }
}
