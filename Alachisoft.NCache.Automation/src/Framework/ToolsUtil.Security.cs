using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;

namespace Alachisoft.NCache.Automation.Util
{
    public static partial class ToolsUtil
    {
        /// <summary>True when the node's security is off, or it authorizes the user.</summary>
        public static bool VerifySecurity(ICacheServer server, string userId, string password)
        {
            return !server.IsSecurityEnabled() || server.Authorize(EncryptionUtil.Encrypt(userId), EncryptionUtil.Encrypt(password));
        }

        /// <summary>The distinguished name security.ncconf gives the administrator.</summary>
        public static string GetDNOfUser(User user) => user?.DN;

        /// <summary>The distinguished name security.ncconf gives the administrators' group.</summary>
        public static string GetDNOfGroup(Group group) => group?.DN;

        /// <summary>The distinguished name security.ncconf gives that administrator (name case ignored); null when it lists none of that name.</summary>
        public static string GetAdminDnFromSecurityConfig(SecurityConfig securityConfig, string adminName)
        {
            return GetDNOfUser(securityConfig.Administrator.Users?.FirstOrDefault(u => string.Equals(u.Id, adminName, System.StringComparison.OrdinalIgnoreCase)));
        }
    }
}
