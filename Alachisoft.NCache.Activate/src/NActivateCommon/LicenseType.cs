namespace Alachisoft.NCache.NActivateCommon
{
    /// <summary>Kind of licence an authentication code is for: a server (enterprise) or a client installation.</summary>
    public enum LicenseType
    {
        Enterprise = 0,
        Client
    }
}
