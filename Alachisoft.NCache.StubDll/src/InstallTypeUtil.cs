namespace Alachisoft.NCache.StubDll
{
    /// <summary>Install types as an evaluation request names them: trimmed and lower case ("AWS" gives "aws").</summary>
    internal static class InstallTypeUtil
    {
        internal static string GetInstallType(string installType)
        {
            return installType?.Trim().ToLowerInvariant();
        }
    }
}
