namespace Alachisoft.NCache.Runtime.Bridge
{
    /// <summary>
    /// How the item compares with the other cache's copy.
    /// </summary>
    public enum BridgeItemVersion
    {
        OldVersion,
        SameVersion,
        LatestVersion
    }
}
