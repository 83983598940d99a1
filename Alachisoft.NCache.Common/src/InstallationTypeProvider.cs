using System;
using System.IO;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Tells what this machine's install folder holds: a server installation carries the cache
    /// service under bin/service. A copy sent by a node's management call answers as that node's
    /// folder was read there.
    /// </summary>
    public class InstallationTypeProvider : ICompactSerializable
    {
        public static InstallationTypeProvider Provider { get; } = new InstallationTypeProvider();

        public bool IsServerInstallation => _isServer ?? Directory.Exists(Path.Combine(AppUtil.InstallDir, "bin", "service"));

        /// <summary>An install folder without the cache service holds the client only.</summary>
        public bool IsClientInstallation => !IsServerInstallation;

        /// <summary>A Java installation carries the Java runtime of its user code under java/.</summary>
        public bool IsJavaInstallation => _isJava ?? Directory.Exists(Path.Combine(AppUtil.InstallDir, "java"));

        /// <summary>True when the installation's code names a developer edition; as last read by <see cref="ReloadProvider"/>.</summary>
        public bool IsDeveloperInstallation => _isDeveloper ??= ReadIsDeveloper();

        private bool? _isDeveloper, _isServer, _isJava;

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

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IsServerInstallation);
            writer.Write(IsJavaInstallation);
            writer.Write(IsDeveloperInstallation);
        }

        public void Deserialize(CompactReader reader)
        {
            _isServer = reader.ReadBoolean();
            _isJava = reader.ReadBoolean();
            _isDeveloper = reader.ReadBoolean();
        }
    }
}
