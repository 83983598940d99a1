using System.IO;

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
    }
}
