/*
 * Authenticates a user against a machine or domain through the Win32 LogonUser and DuplicateToken
 * calls, and caches the resulting Windows identity and principal per machine name in a static
 * dictionary. A single lock guards every read and write of that cache. The getters return the
 * cached identity only after AuthenticateUser has succeeded for that machine; otherwise they fall
 * back to the current Windows identity. A later success for the same machine replaces the earlier
 * entry, and a failed attempt leaves the cache unchanged.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Security
{
    public sealed class MonitorSecurityManager
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(string UserName, string Domain, string Password, int LogonType, int LogonProvider, ref IntPtr Token);
        
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

        /// <summary>
        /// Keys are machine names exactly as passed, compared with the default case-sensitive
        /// string comparer, so "Host" and "host" are separate entries.
        /// </summary>
        private static Dictionary<string, SecurityCredential> _dictSecurityCredentials = new Dictionary<string, SecurityCredential>();
        /// <summary>
        /// Serializes all dictionary access, because the getters can run on other threads while
        /// AuthenticateUser writes.
        /// </summary>
        private static object _syncLock = new object();


        public MonitorSecurityManager()
        { }

        /// <summary>
        /// Only the lookup is locked; the fallback principal is built after the lock is released.
        /// </summary>
        public static WindowsPrincipal GetExecutionPrincipal(string machineName)
        {
            lock (_syncLock)
            {
                SecurityCredential securityCredential;
                if (_dictSecurityCredentials.TryGetValue(machineName, out securityCredential))
                {
                    return securityCredential.ExecutionPrincipal;
                }
            }
            // GetCurrent reflects the calling thread, so an impersonating caller gets the
            // impersonated account here.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent());
        }

        public static WindowsIdentity GetExecutionIdentity(string machineName)
        {
            lock (_syncLock)
            {
                SecurityCredential securityCredential;
                if (_dictSecurityCredentials.TryGetValue(machineName, out securityCredential))
                {
                    return securityCredential.ExecutionIdentity;
                }
            }
            return WindowsIdentity.GetCurrent();
        }

        /// <summary>
        /// Returns true only when both LogonUser and DuplicateToken succeed; a nonzero return means
        /// success for both, and any exception is logged and reported as false.
        /// </summary>
        public static bool AuthenticateUser(string userName, string machineName, string password)
        {
            lock (_syncLock)
            {
                try
                {
                    IntPtr ptrLoginToken = IntPtr.Zero;
                    IntPtr ptrImpersonatedToken = IntPtr.Zero;
                    WindowsIdentity currentWindowsIdentity = WindowsIdentity.GetCurrent();
                    WindowsIdentity windowsIdentity = null;
                    WindowsPrincipal windowsPrincipal = null;

                    // Logon type 9 is LOGON32_LOGON_NEW_CREDENTIALS, with 0 for the default
                    // provider.
                    if (LogonUser(userName, machineName, password, 9, 0, ref ptrLoginToken) != 0)
                    {
                        // Level 2 is SecurityImpersonation, which lets the duplicated token be
                        // used to build an impersonating WindowsIdentity.
                        if (DuplicateToken(ptrLoginToken, 2, ref ptrImpersonatedToken) != 0)
                        {
                            windowsIdentity = new WindowsIdentity(ptrImpersonatedToken);
                            windowsPrincipal = new WindowsPrincipal(windowsIdentity);
                            // Impersonation is undone at once, so the calling thread's identity is
                            // the same after the method returns as before.
                            windowsIdentity.Impersonate().Undo();
                            SecurityCredential securityCredential = new SecurityCredential(machineName, userName, password, windowsPrincipal, windowsIdentity);
                            // The indexer overwrites any earlier credential stored for this
                            // machine.
                            _dictSecurityCredentials[machineName] = securityCredential;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception exc)
                {
                    ErrorLogger.WriteToLog(exc);
                    return false;
                }
                return true;
            }
        }
    }
}
