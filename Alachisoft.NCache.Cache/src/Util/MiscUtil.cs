using Alachisoft.NCache.Licensing.RegistryUtil;

namespace Alachisoft.NCache.Util
{
    public static partial class MiscUtil
    {
        private static string s_installCode;

        /// <summary>The installation's code, as last read from the registration record.</summary>
        public static string InstallCode => s_installCode ??= ReadInstallCode();

        /// <summary>Reads the installation's code again, after it has been changed.</summary>
        public static void ReloadInstallCode()
        {
            s_installCode = ReadInstallCode();
        }

        private static string ReadInstallCode()
        {
            return RegUtil.LicenseProperties.Product?.InstallCode;
        }
    }
}
