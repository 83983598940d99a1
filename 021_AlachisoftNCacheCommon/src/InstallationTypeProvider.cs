using System;
using System.IO;
using Alachisoft.NCache.Licensing.RegistryUtil;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Tells what this machine's install folder holds: a server installation carries the cache
    /// service under bin/service.
    /// </summary>
    public class InstallationTypeProvider
    {
        public static InstallationTypeProvider Provider { get; } = new InstallationTypeProvider();

        public bool IsServerInstallation => Directory.Exists(Path.Combine(AppUtil.InstallDir, "bin", "service"));

        /// <summary>An install folder without the cache service holds the client only.</summary>
        public bool IsClientInstallation => !IsServerInstallation;

        /// <summary>True when the registered install type is a developer installation; as last read by <see cref="ReloadProvider"/>.</summary>
        public bool IsDeveloperInstallation => _isDeveloper ??= ReadIsDeveloper();

        private bool? _isDeveloper;

        /// <summary>Reads the registration record's install type again.</summary>
        public void ReloadProvider()
        {
            _isDeveloper = ReadIsDeveloper();
        }

        private static bool ReadIsDeveloper()
        {
            return RegUtil.GetInstallType().IndexOf("Developer", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
