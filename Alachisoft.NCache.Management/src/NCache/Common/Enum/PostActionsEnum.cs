namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>The cache events after which a node's post actions run.</summary>
    public enum PostActionsEnum
    {
        None,
        CreateCache,
        CreatingCache,
        CacheCreation,
        RemoveCache,
        RemovingCache,
        StartCache,
        StopCache,
        OnCacheStarted,
        OnCacheShutdown,
        AddingNode,
        RemovingNode,
        StartingNode,
        StoppingNode
    }
}
