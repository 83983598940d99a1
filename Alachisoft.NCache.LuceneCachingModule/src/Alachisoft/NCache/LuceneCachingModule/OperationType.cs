namespace Alachisoft.NCache.LuceneCachingModule
{
    /// <summary>The kind of client call a replicated operation carries.</summary>
    public enum OperationType : byte
    {
        ObjectCreation,
        ObjectinstanceCall,
        StaticMethod,
        ClientDisconnect
    }
}
