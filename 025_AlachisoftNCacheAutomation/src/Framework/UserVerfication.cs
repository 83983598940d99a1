using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>Checks of the tools' users that the node makes against its own security settings.</summary>
    public static class UserVerfication
    {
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
    }
}
