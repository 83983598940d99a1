using System;
using System.IO;
using Alachisoft.NCache.Common.Licensing;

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

        /// <summary>A Java installation carries the Java runtime of its user code under java/.</summary>
        public bool IsJavaInstallation => Directory.Exists(Path.Combine(AppUtil.InstallDir, "java"));

        /// <summary>True when the installation's code names a developer edition; as last read by <see cref="ReloadProvider"/>.</summary>
        public bool IsDeveloperInstallation => _isDeveloper ??= ReadIsDeveloper();

        private bool? _isDeveloper;

        /// <summary>Reads the installation's code again.</summary>
        public void ReloadProvider()
        {
            _isDeveloper = ReadIsDeveloper();
        }

        private static bool ReadIsDeveloper()
        {
            // The edition is the install code's second field, kept encoded (the plain install type
            // of the record is a setting anyone can edit); an unreadable code reads as absent.
            string[] fields = EditionInfo.ParseInstallCode(InstallCodeReader.ReadInstallCode((short)WorkingMode.AUTOMATIC).ToString());
            return fields.Length > 1 && (fields[1] == "DEV" || fields[1] == "PDEV");
        }
    }
}
