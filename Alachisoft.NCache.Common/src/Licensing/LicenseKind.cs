namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>Kind of licence a machine is activated with; sent and stored as its number.</summary>
    public enum LicenseKind
    {
    }
}
