namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// Operating system a node runs on.
    /// </summary>
    public enum OSInfo
    {
        WINDOWS,
        UNIX,
        Windows = WINDOWS,
        WindowsServer = WINDOWS,
        LINUX = UNIX,
        Unix = UNIX,
        Windows_Enterprise = WINDOWS,
        Unknown = 2,
        Other
    }
}
