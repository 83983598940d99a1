/*
 * Holds the process-wide SecurityConfig read from security.ncconf in the config folder under the
 * install directory. It answers whether security is on, which domain controllers to use and
 * whether a user is an administrator. The static getters load the file only while Configuration is
 * null, whereas getSecurityMap and GetUserById reload it on every call. Administrator checks
 * compare ids ignoring case and pass everyone when security is disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common;
using System.Security.Principal;
using System.IO;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Security
{
    public class CacheXMLAuthorizationProvider : IAuthorizationProvider
    {
        /// <summary>
        /// Shared by every caller; null until the first load.
        /// </summary>
        public static SecurityConfig configuration;
        /// <summary>
        /// Until CombinePath runs, these two hold null, because static initializers run in
        /// declaration order and DIRNAME and FILENAME are declared below them.
        /// </summary>
        private static string c_configDir = DIRNAME;
        private static string c_configFileName = FILENAME;
        private static string DIRNAME = "config";
        private static string FILENAME = "security.ncconf";

        public CacheXMLAuthorizationProvider()
        {

        }
        public static SecurityConfig Configuration
        {
            get { return configuration; }
            set { configuration = value; }
        }

        #region IAuthorizationProvider Members

        /// <summary>
        /// Authorize the specified principal.
        /// </summary>
        /// <param name="principal">The principal to authorize.</param>
        /// <param name="ruleName">Rulename to use.</param>
        /// <returns>returns the success of authorization.</returns>
        public bool Authorize(IPrincipal principal, string ruleName)
        {
            // Only the arguments are checked; any non-null principal with a non-empty rule name is
            // authorized.
            if (principal == null) throw new ArgumentNullException("principal");
            if (ruleName == null || ruleName.Length == 0)
                throw new ArgumentNullException("ruleName");

            IIdentity identity = principal.Identity;

            return true;
        }
        /// <summary>
        /// Authorize the specified principal.
        /// </summary>
        /// <param name="principal">The principal to authorize.</param>
        /// <param name="context">Context holding the user names to check.</param>
        /// <returns>returns the success of authorization.</returns>
        public bool AuthorizeNode(IPrincipal principal, string context)
        {
            // Configuration must already be loaded, since this method does not load it.
            if (!Configuration.Enabled)
            {
                return true;
            }

            ArrayList administrators = new ArrayList();
            administrators.AddRange(Configuration.Administrator.Users);
            ArrayList csAdministrators = administrators;

            IList<string> idList = new List<string>();
            if (csAdministrators != null)
            {

                // Ids are lower-cased here and the context in the comparison, so a context of
                // 'Admin1' matches an id 'admin1'.
                for (int i = 0; i < csAdministrators.Count; i++)
                {
                    User user = csAdministrators[i] as User;
                    idList.Add(user.Id.ToString().ToLower());
                }
                // Authorized , if user is logged in as administrator.                
                return idList.Any(id => context.ToLower() == id.ToLower());
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Wrapper method to be called for authorization call back.
        /// </summary>
        /// <param name="principal">Principal to authorize.</param>
        /// <param name="context">Operation to authorize.</param>
        /// <returns>returns the authorization result.</returns>
        public bool AuthorizeAPI(IPrincipal principal, OperationCode context, string cacheId)
        {
            // As in AuthorizeNode, a disabled configuration authorizes everyone without looking at
            // the principal.
            if (!Configuration.Enabled)
            {
                return true;
            }
            Administrators administrators = Configuration.Administrator;
            // The principal's identity must be a CacheIdentity; any other identity type makes the
            // cast throw.
            string userName = ((CacheIdentity)principal.Identity).Name.ToLower();
            IList<string> idList = new List<string>();
            if (administrators != null)
            {

                for (int i = 0; i < administrators.Users.Length; i++)
                {
                    User user = administrators.Users[i];
                    idList.Add(user.Id.ToString().ToLower());
                }

                // Authorized , if user is logged in as administrator.
                return idList.Contains(userName);

            }


            return false;
        }


        /// <summary>
        /// Any failure, such as a missing install folder or an unreadable file, is swallowed. An
        /// existing configuration is kept, otherwise a default one is created. Security is switched
        /// off only when the file is absent.
        /// </summary>
        public static void LoadSecurity()
        {
            try
            {
                CombinePath();
                LoadXml();

            }
            catch (Exception ex)
            {
                Configuration = Configuration ?? new SecurityConfig();
                if (!File.Exists(c_configFileName)) Configuration.Enabled = false;
            }
        }
        /// <summary>
        /// Only the first object the builder returns is used. If it is not a SecurityConfig, the
        /// previous configuration, or a new default one, stays in effect.
        /// </summary>
        private static void LoadXml()
        {
            Common.Configuration.ConfigurationBuilder builder = new Common.Configuration.ConfigurationBuilder(c_configFileName);
            builder.RegisterRootConfigurationObject(typeof(SecurityConfig));
            builder.ReadConfiguration();

            SecurityConfig config = null;
            if (builder.Configuration != null && builder.Configuration.Length > 0)
            {
                for (int i = 0; i < builder.Configuration.Length; i++)
                {
                    config = builder.Configuration[i] as SecurityConfig;
                    break;
                }
            }
            Configuration = config ?? Configuration ?? new SecurityConfig();
        }
        /// <summary>
        /// Example: with an install folder of C:\NCache, the file path becomes
        /// C:\NCache\config\security.ncconf. The config folder is created when missing.
        /// </summary>
        private static void CombinePath()
        {

            c_configDir = AppUtil.InstallDir;
            if (c_configDir == null || c_configDir.Length == 0)
                throw new Runtime.Exceptions.ManagementException("Missing installation folder information");

            c_configDir = Path.Combine(c_configDir, DIRNAME);
            if (!Directory.Exists(c_configDir)) Directory.CreateDirectory(c_configDir);

            c_configFileName = Path.Combine(c_configDir, FILENAME);
        }

        /// <summary>
        /// Loads only once, so later edits to the file are not seen until something calls
        /// LoadSecurity again.
        /// </summary>
        public static bool isSecurityEnabled()
        {
            if (Configuration == null)
            {
                LoadSecurity();
            }
            return Configuration.Enabled;
        }

        public static DomainController GetDomainController()
        {
            if (Configuration == null)
            {
                LoadSecurity();
            }
            
            return Configuration.DomainController;
        }

        public static DomainController GetSecondaryDomainController()
        {
            if (Configuration == null)
            {
                LoadSecurity();
            }

            return Configuration.SecondaryDomainController;
        }

        /// <summary>
        /// Always reloads from disk before returning the shared configuration.
        /// </summary>
        public static SecurityConfig getSecurityMap()
        {
            try
            {
                LoadSecurity();
                return Configuration;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reloads the file, then returns the first administrator whose id equals userID ignoring
        /// case, or null when none does.
        /// </summary>
        public static User GetUserById(string userID)
        {
            LoadSecurity();

            foreach (User user in Configuration.Administrator.Users)
            {
                if (user.Id.ToLower() == userID.ToLower())
                    return user;
            }
            return null;
        }
    }
}
