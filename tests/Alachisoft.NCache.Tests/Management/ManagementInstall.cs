/*
 * Gives management tests a throwaway install folder. The constructor creates config, adds
 * bin/service for a server install and writes registration.xml when one is given. It then sets
 * NCACHE_INSTALL_DIR and reloads the registry record, so both point at this folder. Dispose clears
 * the variable and reloads again before deleting the folder.
 */
using System;
using System.IO;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Xunit;

namespace Alachisoft.NCache.Tests.Management
{
    /// <summary>
    /// The management utilities' tests set the process-wide install folder (NCACHE_INSTALL_DIR), so
    /// they run alone.
    /// </summary>
    [CollectionDefinition("Management install", DisableParallelization = true)]
    public class ManagementInstallCollection
    {
    }

    /// <summary>A fresh install folder, set as this process's NCACHE_INSTALL_DIR until disposed.</summary>
    public sealed class ManagementInstall : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each install apart from leftover folders of earlier runs.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "mgmt-" + Guid.NewGuid().ToString("N"));

        public ManagementInstall(bool server, string registration = null)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            if (server) Directory.CreateDirectory(Path.Combine(Dir, "bin", "service"));
            if (registration != null) File.WriteAllText(Path.Combine(Dir, "config", "registration.xml"), registration);
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Dir);
            RegUtil.LoadRegistry();
        }

        public string TlsConfigPath => Path.Combine(Dir, "config", "tls.ncconf");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", null);
            RegUtil.LoadRegistry();
            // A folder still in use may fail to delete; the IOException is swallowed, so disposal
            // does not throw for that.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
