namespace Alachisoft.NCache.Licensing
{
    /// <summary>What the install codes make this machine: an enterprise or professional server or client.</summary>
    public enum InstallType
    {
        INVALID = 0,
        ENT_SERVER,
        PROF_SERVER,
        ENT_CLIENT,
        PROF_CLIENT
    }
}
