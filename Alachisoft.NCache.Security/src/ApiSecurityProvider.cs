/*
 * Authenticates cache API users against the security configuration. Initialize loads user names
 * with their directory DNs, gMSA users and groups into in-memory tables. It also sets up the
 * wrapped ISecurityProvider with the primary and secondary domain controllers. Authorize then
 * tries a name and password against the default user, the user table, group membership through the
 * provider, and finally NodeSecurityProvider. The static CacheXMLAuthorizationProvider
 * configuration decides whether any check runs at all. The tables and DefaultUser are guarded by
 * _syncLock, and SetLogger should come before Initialize because Initialize hands the current
 * _logger to the provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Alachisoft.NCache.Common;

using Alachisoft.NCache.Security.Authentication ;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using System.Security.Principal;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.FeatureUsageData;

namespace Alachisoft.NCache.Security
{
    public class ApiSecurityProvider :ICacheSecurityProvider
    {
        #region Fields
        ISecurityProvider _securityProvider;
        /// <summary>
        /// Cached by the APISecurityProvider factory and kept apart from _apiSecurityProvider, so
        /// the two factory methods can each hold a different instance.
        /// </summary>
        private static ApiSecurityProvider _provider;
        CacheXMLAuthorizationProviderAPI _xMLAuthorizationProviderAPI = null;
        private System.Security.Principal.IIdentity _currentUserIdentity;
        private System.Security.Principal.IPrincipal _currentUserPrincipal;
        DomainController _domainController = new DomainController();
        int _securityPort;
     
        DomainController _secondaryDomainController = new DomainController();
        int _secondarySecurityPort;

        /// <summary>
        /// Maps user name to directory DN. Keys compare ignoring case, so 'Admin' and 'admin' are
        /// the same user and GetUsers keeps only the first of the two.
        /// </summary>
        IDictionary _users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike _users, keys here compare case-sensitively with the default comparer.
        /// </summary>
        IDictionary _gmsaUsers = new Dictionary<string, string>();
        List<Group> _groupsList = new List<Group>();
        /// <summary>
        /// Set by SetDefaultUser and checked by Authorize before _users. The default struct value
        /// has a null Key, which Authorize treats as no default user.
        /// </summary>
        KeyValuePair<string, string> DefaultUser;
        object _syncLock = new object();
        ILogger _logger;
        private static ApiSecurityProvider _apiSecurityProvider = null;

        public IIdentity CurrentIdentity
        {
            get { return _currentUserIdentity; }
            set { _currentUserIdentity = value; }
        }

        public IPrincipal CurrentPrincipal
        {
            get { return _currentUserPrincipal; }
            set { _currentUserPrincipal = value; }
        }

        #endregion

        #region Constructor
        public ApiSecurityProvider(ISecurityProvider securityProvider)
        {
            _securityProvider = securityProvider;
        }

        /// <summary>
        /// Returns the instance created on the first call; later calls ignore their argument.
        /// </summary>
        public static ApiSecurityProvider APISecurityProvider(ISecurityProvider securityProvider)
        {
            if (_provider == null)
                _provider = new ApiSecurityProvider(securityProvider);

            return _provider;

        }
        #endregion

        #region implementation of ISecurityProvider
        public ISecurityProvider SecurityProvider
        {
            get
            {
                return _securityProvider;
            }
        }

        public void Initialize(IDictionary users, IDictionary gMSAUsers, IDictionary groups)
        {
            // Reading either controller first loads the security configuration if it is not yet in
            // memory.
            _domainController = CacheXMLAuthorizationProvider.GetDomainController();
            _secondaryDomainController = CacheXMLAuthorizationProvider.GetSecondaryDomainController();

            var featureUsageCollector = Alachisoft.NCache.Common.FeatureUsageData.FeatureUsageCollector.Instance;
            var securityFeature = featureUsageCollector.GetFeature(FeatureEnum.Security);
            securityFeature.UpdateUsageTime();

            var winAuthFeature = featureUsageCollector.GetFeature(FeatureEnum.WinAuth, FeatureEnum.Security);
            winAuthFeature.UpdateUsageTime();

            _securityProvider.Initialize(
                _logger, 
                _domainController.DomainControllerName, 
                _domainController.Port,
                _secondaryDomainController.DomainControllerName, 
                _secondaryDomainController.Port
                );

            // A null users table ends setup here, so gMSA users and groups are skipped too.
            if (users == null) return;

            GetUsers(users);
            GetgMSAUsers(gMSAUsers);

            if (groups == null) return;
            SetSecuirtyGroups(groups);
        }

        /// <summary>
        /// Expects a dictionary with optional 'user', 'gmsa-user' and 'group' entries. Any other
        /// argument, or null, leaves the tables untouched and also skips provider setup. Unlike the
        /// other overload, the tables are filled before the domain controllers are read.
        /// </summary>
        public void Initialize(object initParam)
        {

            IDictionary securityData = initParam as IDictionary;

            // The thread culture is forced to en-US for the whole setup and restored in finally,
            // on the early return and on exceptions alike.
            System.Globalization.CultureInfo prev = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                if (securityData == null) return;
                if (securityData.Contains("user")) GetUsers(securityData["user"] as IDictionary);
                if (securityData.Contains("gmsa-user")) GetgMSAUsers(securityData["gmsa-user"] as IDictionary);
                if (securityData.Contains("group")) SetSecuirtyGroups(securityData["group"] as IDictionary);

                _domainController = CacheXMLAuthorizationProvider.GetDomainController();
                _secondaryDomainController = CacheXMLAuthorizationProvider.GetSecondaryDomainController();

                var featureUsageCollector = Alachisoft.NCache.Common.FeatureUsageData.FeatureUsageCollector.Instance;
                var securityFeature = featureUsageCollector.GetFeature(FeatureEnum.Security);
                securityFeature.UpdateUsageTime();

                var winAuthFeature = featureUsageCollector.GetFeature(FeatureEnum.WinAuth, FeatureEnum.Security);
                winAuthFeature.UpdateUsageTime();

                _securityProvider.Initialize(
                _logger,
                _domainController.DomainControllerName,
                _domainController.Port,
                _secondaryDomainController.DomainControllerName,
                _secondaryDomainController.Port
                );
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = prev;
            }


        }

        /// <summary>
        /// Clears the user table and the groups and drops the primary controller. gMSA users,
        /// DefaultUser and the secondary controller are left as they are.
        /// </summary>
        public void UnInitialize()
        {
            lock (_syncLock)
            {
                _users.Clear();
                _domainController = null;
                _groupsList.Clear();
            }
        }

        /// <summary>
        /// Adds entries without clearing, so repeated Initialize calls accumulate users. A name
        /// already present, ignoring case, makes Add throw; the exception is swallowed and the
        /// first DN is kept.
        /// </summary>
        private void GetUsers(IDictionary users)
        {
            lock (_syncLock)
            {
                foreach (string userName in users.Keys)
                {
                    try
                    {
                        _users.Add(userName, users[userName]);
                    }
                    catch { }

                }
            }
        }

        private void GetgMSAUsers(IDictionary gMSAUsers)
        {
            lock (_syncLock)
            {
                foreach (string userName in gMSAUsers.Keys)
                {
                    try
                    {
                        _gmsaUsers.Add(userName, gMSAUsers[userName]);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Each value becomes a Group through ToString, so a null value throws inside the try and
        /// that group is skipped. Names are not checked for duplicates.
        /// </summary>
        private void SetSecuirtyGroups(IDictionary groups)
        {
            lock (_syncLock)
            {
                foreach (string groupName in groups.Keys)
                {
                    try
                    {
                        _groupsList.Add(new Group(groupName, groups[groupName].ToString()));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Authorize the specified principal.
        /// </summary>
        /// <param name="userName">UserName of the user requesting authorization. Could be in the form of "LDAP://domain.com/dc=foo,dc=bar,dc=com"</param>
        /// <param name="password">Password of the user requesting authorization</param>
        /// <returns>returns the success of authentication.</returns>
        public bool Authorize(string userName, string password, string cacheId, out string failureReason)
        {
            bool isAuthorizedUser = true;
            failureReason = "Not specified";
            bool isEnabled = false;

            // Read before taking the lock. When security is disabled, every caller is authorized,
            // even one with null credentials.
            isEnabled = CacheXMLAuthorizationProvider.isSecurityEnabled();

            lock (_syncLock)
            {
                if (!isEnabled)
                {
                    return true;
                }
                if ((userName == null || password == null))
                {
                    failureReason = "Username or password is null";
                    return false;
                }
                if (userName.Trim().Length == 0)
                {
                    failureReason = "Username is empty";
                    return false;
                }

                // Lookups in _users already ignore case. Example: ' Admin ' becomes ' admin ' and
                // is looked up as 'admin'.
                userName = userName.ToLower();
                // The default user name is matched ignoring case and surrounding spaces, but the
                // password must match exactly (ordinal).
                if (DefaultUser.Key != null && DefaultUser.Key.ToLower().Trim().Equals(userName.ToLower().Trim()))
                {
                    if (DefaultUser.Value != null && DefaultUser.Value.Equals(password, StringComparison.Ordinal))
                    {
                        return true; //Default User is Authorized
                    }
                }

                if (!_users.Contains(userName.Trim()))
                {
                    failureReason = userName + " is not among authorized users";
                    isAuthorizedUser = false;
                }

            }

            // A user missing from the table is tried, outside the lock, against the configured
            // groups through the provider. After that, node-level security is tried, and its
            // result and failure reason are returned as they are.
            if (!isAuthorizedUser)
            {
                if (_groupsList.Count > 0)
                {
                    Group _rights = _securityProvider.AuthorizeUserUsingGroups(userName, password, _groupsList.ToArray(), out failureReason);
                    if (_rights != null)
                        return true;
                }
                return NodeSecurityProvider.NodeSecurity.Authorize(userName, password, cacheId, out failureReason);

            }

            // Only reached when the trimmed name is in _users; its value is the DN passed to the
            // provider.
            string userDN = _users[userName.Trim()].ToString();
            if (userDN == null || string.IsNullOrEmpty(userDN))
            {
                failureReason = userName + " UserDN is null or empty";
                return false;
            }

            UserInfo user = new UserInfo() { UserId = userName, Password = password, UserDn = userDN.ToString() };
            // A null identity does not end the call: node security gets a second chance, and if it
            // accepts, the user is authorized.
            CacheIdentity principalIdentity = _securityProvider.GetCacheIdentityOfUser(user, out failureReason) as CacheIdentity;

            if (principalIdentity == null)
            {
                if (!NodeSecurityProvider.NodeSecurity.Authorize(userName, password, cacheId, out failureReason))
                    return false;
            }
            // The provider's principal is stored on every success, including the node-security
            // fallback.
            _currentUserPrincipal = _securityProvider.Principal;
            return true;
        }

        public void  SetDefaultUser(string userName, string password)
        {
            lock (_syncLock)
            {
                DefaultUser = new KeyValuePair<string, string>(userName, password);
            }
        }

        public void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reads the static configuration flag on each access; the first access may load the
        /// configuration file.
        /// </summary>
        public bool SecurityEnable
        {
            get
            {
                return CacheXMLAuthorizationProvider.isSecurityEnabled();
            }
            
        }
        #endregion

        /// <summary>
        /// The flag matters only on the first call. Later calls return the cached instance, whether
        /// or not it was wrapped in CredentialCacheSecurityProvider.
        /// </summary>
        public static ApiSecurityProvider GetSecurityProvider(bool useCredentialsCache)
        {
            if (_apiSecurityProvider == null)
            {
                ISecurityProvider securityProvider = Alachisoft.NCache.Security.Util.SecurityUtil.GetSecurityProvider();
                if (useCredentialsCache)
                {
                    securityProvider = new CredentialCacheSecurityProvider(securityProvider);
                }

                _apiSecurityProvider = new ApiSecurityProvider(securityProvider);
            }
            return _apiSecurityProvider;
        }



    }
}
