using System;
using Alachisoft.NCache.Security;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// AUTH against NCache security: when security is enabled in the node's security
    /// configuration, RESP logins are user accounts checked by the cache's security provider.
    /// </summary>
    internal static class RespDirectoryAuth
    {
        // Read once, the first time a RESP listener asks.
        private static readonly Lazy<bool> s_enabled = new Lazy<bool>(ReadEnabled);

        public static bool Enabled { get { return s_enabled.Value; } }

        public static string StartupNote
        {
            get
            {
                return "RESP authentication uses NCache security: AUTH <username> <password> is checked"
                    + " against the directory for this cache.";
            }
        }

        private static bool ReadEnabled()
        {
            // A missing security configuration means security is off; an unreadable one keeps the
            // settings read before it, and is off when none were.
            try
            {
                CacheXMLAuthorizationProvider.LoadSecurity();
                return CacheXMLAuthorizationProvider.Configuration != null && CacheXMLAuthorizationProvider.Configuration.Enabled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// False with <paramref name="indeterminate"/> set when the check could not be made (no
        /// provider yet, or the provider failed), so the client is told to retry rather than
        /// that its login is wrong.
        /// </summary>
        public static bool TryAuthenticate(ICacheSecurityProvider security, string user, string password, string cacheName,
            out string failure, out bool indeterminate)
        {
            indeterminate = false;
            if (security == null)
            {
                indeterminate = true;
                failure = "the security provider of cache '" + cacheName + "' is not available yet";
                return false;
            }
            try
            {
                return security.Authorize(user, password, cacheName, out failure);
            }
            catch (Exception ex)
            {
                indeterminate = true;
                failure = ex.Message;
                return false;
            }
        }
    }
}
