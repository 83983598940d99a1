namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>What happened to a cache item a module listens to; the cache raises no module data events yet.</summary>
    public enum DataActivity
    {
    }

    /// <summary>A module registered with its cache for data changes (CacheBase.RegisterModuleDataChangeListener).</summary>
    public interface IModuleDataChangeListener
    {
    }

    /// <summary>A module the clustered cache tells about membership changes (the cluster layer's callers).</summary>
    public interface IModuleClusterParticipant
    {
    }
}
