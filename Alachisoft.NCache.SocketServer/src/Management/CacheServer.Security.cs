/*
 * Serves the node-security updates and one web manager child process. The two UpdateSecurity
 * overloads forward to a six-argument overload with the last three flags fixed; the web-manager
 * calls share one static process handle under a lock, so a start and a stop can't act on it at
 * once.
 */
using System.Diagnostics;
using System.IO;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls of the node security and web manager process cmdlets.</summary>
    public partial class CacheServer
    {
        /// <summary>
        /// Static, so every CacheServer in the process shares the one tracked web manager and its
        /// lock.
        /// </summary>
        private static readonly object s_webManagerLock = new object();
        private static Process s_webManager;

        public void UpdateSecurity(SecurityConfig securityConfig)
        {
            UpdateSecurity(securityConfig, null, null, false, true, false);
        }

        public void UpdateSecurity(SecurityConfig securityConfig, byte[] userId, byte[] password, bool writeToService)
        {
            UpdateSecurity(securityConfig, userId, password, writeToService, true, false);
        }

        /// <summary>
        /// Runs the published web manager from its folder (its pages read <c>Resources/</c> there),
        /// with this service's environment: the install folder and, when set, <c>ASPNETCORE_URLS</c>.
        /// </summary>
        public void StartNCacheWebManagementProcess(byte[] userId, byte[] password)
        {
            lock (s_webManagerLock)
            {
                // A started process that hasn't exited makes a second start return at once, so at
                // most one web manager is tracked at a time.
                if (s_webManager != null && !s_webManager.HasExited) return;
                string folder = Path.Combine(AppUtil.InstallDir, "bin", "webmanager");
                string program = Path.Combine(folder, "Alachisoft.NCache.WebManager.dll");
                if (!File.Exists(program))
                    throw new ManagementException("The web manager is not installed on this node ('" + program + "' not found).");
                // The published dll runs under the dotnet host; without shell execution the child
                // gets this process's environment.
                s_webManager = Process.Start(new ProcessStartInfo("dotnet", "exec \"" + program + "\"") { UseShellExecute = false, WorkingDirectory = folder });
            }
        }

        public bool StopNCacheWebManagementProcess(byte[] userId, byte[] password)
        {
            lock (s_webManagerLock)
            {
                // Returns false when none was started here or it already exited.
                if (s_webManager == null || s_webManager.HasExited) return false;
                // Kill(true) ends the whole process tree, and the wait means the handle is cleared
                // only after the process is gone, so a start that follows finds none running.
                s_webManager.Kill(true);
                s_webManager.WaitForExit();
                s_webManager = null;
                return true;
            }
        }
    }
}
