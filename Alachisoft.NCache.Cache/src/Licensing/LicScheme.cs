namespace Alachisoft.NCache.Licensing
{
    /// <summary>How an activation counts licences; the default counts them per node.</summary>
    public enum LicScheme
    {
        PerNode = 0,
        PerProcessor
    }
}
