using Alachisoft.NCache.Licensing.RegistryUtil;

namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>The installed edition: its install code's fields and its slot in the evaluation data.</summary>
    public static class EditionInfo
    {
        /// <summary>The ':' fields of a decoded install code; the second names the edition.</summary>
        public static string[] ParseInstallCode(string installCode)
        {
            return (installCode ?? string.Empty).Split(':');
        }

        /// <summary>The registered product's edition id; -1 when none is registered.</summary>
        public static int GetEditionID()
        {
            return RegUtil.LicenseProperties.Product?.VersionId ?? -1;
        }
    }
}
