namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>The cloud a VM runs in.</summary>
    public enum CloudType
    {
        Azure,
        AWS
    }
}
