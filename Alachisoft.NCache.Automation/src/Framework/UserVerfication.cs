using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Security;
using Alachisoft.NCache.Security.Util;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>Checks of the tools' users that the node makes against its own security settings.</summary>
    public static class UserVerfication
    {
        /// <summary>A DN: comma-separated attribute=value pairs, escaped commas kept inside values.</summary>
        private static readonly Regex s_dn = new Regex(@"^\s*[A-Za-z][\w-]*\s*=\s*(?:[^,\\]|\\.)+(?:,\s*[A-Za-z][\w-]*\s*=\s*(?:[^,\\]|\\.)+)*$");

        /// <summary>
        /// Whether the node on its management port takes the user as one of its administrators:
        /// the node looks the user up among the administrators of its security.ncconf (the one of
        /// <paramref name="dn"/> among them) and signs the user in at its directory.
        /// </summary>
        public static bool IsAdmin(string dn, string server, string userName, string password)
        {
            using (NCacheRPCService service = new NCacheRPCService(server))
            using (ICacheServer node = service.GetCacheServer(TimeSpan.FromSeconds(30), true))
            {
                return node.Authorize(EncryptionUtil.Encrypt(userName), EncryptionUtil.Encrypt(password));
            }
        }

        public static bool IsAdmin(string server, string userName, string password)
        {
            return IsAdmin(null, server, userName, password);
        }

        /// <summary>Whether the node lets the user manage it: any user while its security is off, else one of its administrators it signs in.</summary>
        public static bool VerifyNodeAministrator(string server, string userName, string password)
        {
            using (NCacheRPCService service = new NCacheRPCService(server))
            using (ICacheServer node = service.GetCacheServer(TimeSpan.FromSeconds(30), true))
            {
                return node.VerifyOSUser(server, EncryptionUtil.Encrypt(userName), EncryptionUtil.Encrypt(password));
            }
        }

        /// <summary>Signs the user in at the directory (the secondary one when the primary is down); None when it refuses.</summary>
        internal static DomainControllerType VerifyUser(string server, string userName, string password, string userDn, string domainController, int port, string secondaryDomainController, int secondaryPort)
        {
            ISecurityProvider provider = Provider(domainController, port, secondaryDomainController, secondaryPort);
            try
            {
                string failureReason;
                if (!provider.VerifyUser(new UserInfo { UserId = userName, Password = password, UserDn = userDn }, out failureReason))
                    return DomainControllerType.None;
            }
            catch (Exception)
            {
                return DomainControllerType.None;
            }
            return provider.UseSecondary ? DomainControllerType.Secondary : DomainControllerType.Primary;
        }

        /// <summary>
        /// Looks the account up as the administrator: the entry named <paramref name="userName"/> at
        /// <paramref name="userDn"/> (a user or group, else a gMSA). UserNotFound when the directory
        /// has no account of that name, None when it has one elsewhere. Directory errors are thrown.
        /// </summary>
        internal static DomainControllerType VerifyUser(IOutputConsole output, string server, string adminName, string adminPassword, string adminDn, string userDn, string userName,
            string domainController, int port, ref bool isGroup, ref bool isGmsa, string secondaryDomainController, int secondaryPort)
        {
            ISecurityProvider provider = Provider(domainController, port, secondaryDomainController, secondaryPort);
            UserInfo admin = new UserInfo { UserId = adminName, Password = adminPassword, UserDn = adminDn };
            if (!provider.VerifyUser(admin, userDn, userName, ref isGroup))
            {
                isGmsa = provider.VerifyGmsaUser(admin, userDn, userName);
                if (!isGmsa)
                {
                    string domain = string.Join(",", userDn.Split(',').Where(part => part.Trim().StartsWith("dc=", StringComparison.OrdinalIgnoreCase)));
                    return string.IsNullOrEmpty(provider.GetDNOfUser(adminName, adminPassword, userName, domain)) ? DomainControllerType.UserNotFound : DomainControllerType.None;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return DomainControllerType.UnsupportedGmsaOnLinux;
            }
            return provider.UseSecondary ? DomainControllerType.Secondary : DomainControllerType.Primary;
        }

        /// <summary>Whether the administrator, as the configuration lists it (by user, else by its groups), signs in at the directory.</summary>
        public static bool VerifyUserInConfig(SecurityConfig config, string adminName, string adminPassword, string domainController, int port, string secondaryDomainController, int secondaryPort)
        {
            User user = config.Administrator.Users?.FirstOrDefault(u => string.Equals(u.Id, adminName, StringComparison.OrdinalIgnoreCase));
            if (user != null)
                return SecurityUtil.AuthorizeUserNamePassword(new DomainController { DomainControllerName = domainController, Port = port },
                    new DomainController { DomainControllerName = secondaryDomainController, Port = secondaryPort }, adminName, adminPassword, user.DN);
            string failureReason;
            return config.Administrator.Groups != null && config.Administrator.Groups.Length > 0
                && Provider(domainController, port, secondaryDomainController, secondaryPort).AuthorizeUserUsingGroups(adminName, adminPassword, config.Administrator.Groups, out failureReason) != null;
        }

        public static bool IsValidDn(string dn)
        {
            return dn != null && s_dn.IsMatch(dn);
        }

        private static ISecurityProvider Provider(string domainController, int port, string secondaryDomainController, int secondaryPort)
        {
            ISecurityProvider provider = SecurityUtil.GetSecurityProvider();
            provider.Initialize(null, domainController, port, string.IsNullOrEmpty(secondaryDomainController) ? null : secondaryDomainController, secondaryPort);
            return provider;
        }
    }
}
