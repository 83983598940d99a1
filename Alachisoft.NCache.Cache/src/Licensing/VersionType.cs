namespace Alachisoft.NCache.Licensing
{
    /// <summary>The edition this installation runs as; its lower-case name is reported as the version type.</summary>
    public enum VersionType
    {
        None = 0,
        ENT,
        DEV,
        EXPRESS,
        STD_EVAL,
        SERVER_ONLY
    }
}
