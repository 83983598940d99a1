/*
 * Checks operating-system credentials and administrative rights, and supplies the directory
 * security provider for the current platform. VerifyUserForRole dispatches by platform. On Windows
 * it logs the user on through LogonUser and tests the resulting principal against a built-in role.
 * On Linux it runs su with the password, then reads the output of groups to find one of the
 * required group names. GetSecurityProvider caches the first LDAP provider it creates in a static
 * field, and AuthorizeUserNamePassword initializes that shared provider with two domain
 * controllers before verifying a user.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Security.Encryption;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Alachisoft.NCache.Security.Util
{
    /// <summary>
    /// utility class to verify users and get the SecurityProvider
    /// </summary>
    public class SecurityUtil
    {
        #region [WIN32 methods:]
        //It is used to login to a user whose information has been stored in a Token type variable
#pragma warning disable IDE1006 // Naming Styles
        [DllImport("advapi32.dll", SetLastError = true)]
#pragma warning restore IDE1006 // Naming Styles
        static extern bool LogonUser(string principal, string authority, string password, int logonType, int logonProvider,out IntPtr token);

        

        #endregion
        private static ISecurityProvider _securityProvider;

        /// <summary>
        /// The user name is placed in process arguments below, so it is matched against this
        /// pattern first. The pattern allows letters, digits, '.', '_' and '@', permits '-' after
        /// the first character and allows an optional trailing '$'. 'svc-cache$' matches, while
        /// '-u' and 'a b' do not.
        /// </summary>
        private static readonly Regex s_userNamePattern = new Regex(@"^[A-Za-z0-9._@][A-Za-z0-9._@-]*\$?$");

        public static bool VerifyUserForRole(string userName, string password, object role,string nodeName = null)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // On Linux, role must be a string array. Anything else becomes null, and the
                // method returns false.
                return VerifyLinuxUserForRole(userName, password, role as string[]);
            }

            // On every other platform, role must be a boxed WindowsBuiltInRole, or the cast
            // throws.
            return VerifyWindowsUserForRole(nodeName,userName, password, (WindowsBuiltInRole)role);
        }

        /// <summary>
        /// Authenticate the Windows account
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="role"></param>
        public static bool VerifyWindowsUserForRole(string nodeName, string userName, string password, WindowsBuiltInRole role)
        {
            bool success = false;
            try
            {
                IntPtr token;
                //It is used to verify some user on local system
                bool authenticated = LogonUser(userName, nodeName, password, /*LOGON32_LOGON_NETWORK*/ 3, /*LOGON32_PROVIDER_DEFAULT*/0, out token);

                // If nodeName rejects the logon, the same credentials are tried once more against
                // this machine's name.
                if (!authenticated)
                {
                    //It is used to verify some user on a remote/network system
                    authenticated = LogonUser(userName, Environment.MachineName, password, /*LOGON32_LOGON_NETWORK*/ 3, /*LOGON32_PROVIDER_DEFAULT*/0, out token);
                }

                if (!authenticated)
                    throw new UnauthorizedAccessException("Authentication failed for user '" + userName + "'");

                // The identity is built from the token of whichever logon attempt succeeded.
                var identity = new WindowsIdentity(token); ;
                var principal = new WindowsPrincipal(identity);
                if (principal.IsInRole(role))
                {
                    success = true;
                }
                else
                {
                    throw new UnauthorizedAccessException("The user '" + userName + "' does not have local administrator privileges.");
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Failed logon and a missing role both reach the caller as
                // UnauthorizedAccessException. Any other exception, for example from the
                // WindowsIdentity constructor, is swallowed and yields false.
                throw;
            }
            catch (Exception)
            {
            }

            return success;
        }

        public static bool VerifyLinuxUserForRole(string userName, string password, string[] roles)
        {
            bool success = false;

            // With no roles to check no user can qualify, so false is returned without starting a
            // process.
            if (roles == null || roles.Length < 1) return false;

            if (!string.IsNullOrEmpty(userName) && !s_userNamePattern.IsMatch(userName))
                throw new UnauthorizedAccessException("Authentication failed for user '" + userName + "'");

            using (var process = new Process())
            {
                string groupCommand = $"groups {userName}";
                Console.WriteLine("command : " + groupCommand);
                // su - <user> starts with redirected streams. The password goes to its standard
                // input, and the exit code alone decides authentication, with 0 meaning success.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "su",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Arguments = "- " + userName
                };

                process.StartInfo = startInfo;
                process.Start();

                process.StandardInput.WriteLine(password);
                process.StandardInput.Flush();
                // Closing standard input after the password gives su end of input instead of
                // leaving it waiting for more.
                process.StandardInput.Close();
                process.WaitForExit();
              

                Console.WriteLine($"process.Exitcode : {process.ExitCode} ");

                success = process.ExitCode == 0;
            }

            if (success)
            {
                // One matching group is enough. Roles {"sudo","wheel"} succeed for a user whose
                // groups output lists wheel.
                for (var i = 0; i < roles.Length; i++)
                {
                    if (CheckRootPrivileges(userName, roles[i])) return true;
                }

                // Authenticated but in none of the groups, and failed authentication below, both
                // throw. This method returns false only for a null or empty roles array.
                throw new UnauthorizedAccessException("The user '" + userName + "' does not have local administrator privileges.");
            }

            throw new UnauthorizedAccessException("Authentication failed for user '" + userName + "'");
        }

        private static bool CheckRootPrivileges(string userName, string role = "sudo")
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "groups",
                Arguments = userName,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false,
            };

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (string.IsNullOrWhiteSpace(output))
                {
                    return false;
                }

                // Output is split on whitespace and each token is compared exactly and
                // case-sensitively. 'user1 : user1 sudo' yields the tokens user1, :, user1 and
                // sudo, and matches the role 'sudo'.
                var isRootUser = output.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                         .Any(t => string.Equals(t, role, StringComparison.Ordinal));

                return isRootUser;
            }
        }

        public static ISecurityProvider GetSecurityProvider()
        {
            // After the first call the cached object is returned, so every caller of this method
            // shares it, along with whatever Initialize last gave it.
            if (_securityProvider != null) return _securityProvider;

            // Linux gets the Unix LDAP provider. Every other platform, not only Windows, gets
            // LDAPSecurityProvider.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                _securityProvider = new LDAPSecurityProviderUnix();
            else
                _securityProvider = new LDAPSecurityProvider();


            return _securityProvider;
        }


        public static bool AuthorizeUserNamePassword(DomainController primaryDomain, DomainController secondaryDomain,  string Username, string Password,string userDN)
        {
            var securityProvider = SecurityUtil.GetSecurityProvider();

            // A null logger is passed, and the shared provider is initialized with these two
            // controllers on every call.
            securityProvider.Initialize(null, primaryDomain.DomainControllerName, primaryDomain.Port, secondaryDomain.DomainControllerName, secondaryDomain.Port);

            string reason;

            var thisUserInfo = new UserInfo { UserId = Username, UserDn = userDN, Password = Password };
            // The reason from VerifyUser is discarded, so callers see only the boolean.
            return securityProvider.VerifyUser(thisUserInfo, out reason);
        }
    }

}
