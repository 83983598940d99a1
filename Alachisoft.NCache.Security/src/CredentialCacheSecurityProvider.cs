/*
 * Wraps another ISecurityProvider and remembers the results of its directory lookups and
 * successful credential checks in in-memory dictionaries, so repeated calls for the same user,
 * group or search base are answered without going back to the inner provider. Most query methods
 * first build a string key from their arguments and look it up; on a miss they call the inner
 * provider and store the result under _sync_mutex. Passwords that passed verification are kept in
 * encrypted form through EncryptionUtil and compared after decryption with the password supplied
 * later. Settings and connection checks pass straight through, and Initialize gives both this
 * wrapper and the inner provider their logger.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Security
{
    /// <summary>
    /// Implements credentials caching for the Security provider of NCache.
    /// It always contact server only if required, otherwise retireves information
    /// from cache
    /// </summary>
    public class CredentialCacheSecurityProvider : ISecurityProvider
    {
        /// <summary>
        /// The provider that does the real directory work; every cache miss and every pass-through
        /// member delegates to it.
        /// </summary>
        private ISecurityProvider _innerSecurityProvider;
        /// <summary>
        /// Encrypted passwords that the inner provider accepted, keyed by GetUserKey (UserId and
        /// UserDn); a later call with the same key is answered by comparing the decrypted value
        /// with the supplied password.
        /// </summary>
        private Dictionary<string, byte[]> _userVerificationCache;
        /// <summary>
        /// Identities returned by the inner GetCacheIdentityOfUser, keyed the same way as
        /// _userVerificationCache so the two can be checked together.
        /// </summary>
        private Dictionary<string, IIdentity> _userIdentityCache;
        /// <summary>
        /// Domain names keyed by GetUserDomainKey, so the same user asking under a different search
        /// base gets a separate entry.
        /// </summary>
        private Dictionary<string, string> _domainNameCache;
        /// <summary>
        /// Last successful user listing per caller and search base, read only when a fresh listing
        /// fails.
        /// </summary>
        private Dictionary<string, List<User>> domainUsers = new Dictionary<string, List<User>>();
        /// <summary>
        /// Group counterpart of domainUsers, keyed by GetGroupDomainKey.
        /// </summary>
        private Dictionary<string, List<Group>> domainGroups = new Dictionary<string, List<Group>>();
        private Dictionary<string, string> _registeredCachedGroups = new Dictionary<string, string>();
        /// <summary>
        /// Encrypted passwords keyed by user name, group Id and group DN, recorded when the inner
        /// provider confirms that user against that group.
        /// </summary>
        private Dictionary<string, byte[]> _registeredCachedGroupsCredentials = new Dictionary<string, byte[]>();
        /// <summary>
        /// User lookups keyed only by user id and search base, so the admin credentials used for
        /// the lookup do not affect a hit.
        /// </summary>
        private Dictionary<string, User> _userDNsCache;

        /// <summary>
        /// Group lookups keyed by group id and search base.
        /// </summary>
        private Dictionary<string, Group> _groupDNsCache;

        /// <summary>
        /// Set by Initialize and null until then; every logging call checks for null first.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Single lock taken around the writes to all the dictionaries in this class.
        /// </summary>
        private object _sync_mutex = new object();
        /// <summary>
        /// DNs from GetDNOfUser keyed by admin id, user name and search base; the admin password is
        /// not part of the key.
        /// </summary>
        private Dictionary<string, string> _dnUserCache;

        /// <summary>
        /// Starts with empty caches and fetches nothing until a method is called.
        /// </summary>
        public CredentialCacheSecurityProvider(ISecurityProvider innerSecurityProvider)
        {
            _innerSecurityProvider = innerSecurityProvider;
            _userVerificationCache = new Dictionary<string, byte[]>();
            _userIdentityCache = new Dictionary<string, IIdentity>();
            _domainNameCache = new Dictionary<string, string>();
            _userDNsCache = new Dictionary<string, User>();
            _groupDNsCache = new Dictionary<string, Group>();
            _dnUserCache = new Dictionary<string, string>();
        }
        /// <summary>
        /// This and the following properties read and write the inner provider's settings directly,
        /// with nothing stored here.
        /// </summary>
        public String DomainController
        {
            get
            {
                return _innerSecurityProvider.DomainController;
            }
        }
        public int Port
        {
            get
            {
                return _innerSecurityProvider.Port;
            }
        }
        public bool UseSecondary
        {
            get { return _innerSecurityProvider.UseSecondary; }
        }
        public IPrincipal Principal
        {
            get
            {
                return _innerSecurityProvider.Principal;
            }
            set
            {
                _innerSecurityProvider.Principal = value;
            }
        }
        public bool EnableSwitchOverToSecondary
        {
            get { return _innerSecurityProvider.EnableSwitchOverToSecondary; }
            set
            {
                _innerSecurityProvider.EnableSwitchOverToSecondary = value;
            }
        }
        public bool IsInitialized
        {
            get
            {
                return _innerSecurityProvider.IsInitialized;
            }
        }

        /// <summary>
        /// Keeps the logger here as well as handing everything to the inner provider; until this
        /// runs, cache misses are not logged. The secondary port defaults to 389, the standard LDAP
        /// port.
        /// </summary>
        public void Initialize(ILogger logger, string domainController, int port, string secondaryDomainController = null, int secondaryPort = 389)
        {
            this._logger = logger;
            this._innerSecurityProvider.Initialize(logger, domainController, port, secondaryDomainController , secondaryPort);
        }

        /// <summary>
        /// Always asks the inner provider first and replaces the stored list with the fresh one.
        /// The stored list is returned only when that call throws, and if nothing was stored yet
        /// for this key the original exception is rethrown. For example, a directory outage after
        /// one successful call with the same admin and search base still yields the earlier list.
        /// </summary>
        public List<User> GetAllDomainUsers(UserInfo adminUserInformation, string searchBase)
        {

            string key = GetUserDomainKey(adminUserInformation, searchBase);
            try
            {
                List<User> users = _innerSecurityProvider.GetAllDomainUsers(adminUserInformation, searchBase);
                lock (_sync_mutex)
                {
                    // Both branches end with the key mapped to the fresh list.
                    if (domainUsers.TryGetValue(key, out List<User> value) == false)
                    {
                        domainUsers.Add(key, users);
                    }
                    else
                    {
                        domainUsers[key] = users;
                    }
                }
                return users;
            }
            catch (Exception)
            {

                if (domainUsers.TryGetValue(key, out List<User> users))
                {
                    return users;
                }
                else
                {
                    throw;
                }
            }
        }


        public List<GmsaUser> GetAllDomainGmsaUsers(UserInfo adminUserInformation, string searchBase)
        {
            throw new NotSupportedException();
        } 

        /// <summary>
        /// Same refresh-then-fallback pattern as GetAllDomainUsers, applied to groups.
        /// </summary>
        public List<Group> GetAllDomainGroups(UserInfo adminUserInformation, string searchBase)
        {
            string key = GetGroupDomainKey(adminUserInformation, searchBase);
            try
            {
                List<Group> groups = _innerSecurityProvider.GetAllDomainGroups(adminUserInformation, searchBase);
                lock (_sync_mutex)
                {
                    if (domainGroups.TryGetValue(key, out List<Group> grp) == false)
                    {
                        domainGroups.Add(key, groups);
                    }
                    else
                    {
                        domainGroups[key] = groups;
                    }
                }
                return groups;
            }
            catch (Exception)
            {

                if (domainGroups.TryGetValue(key, out List<Group> groups))
                {
                    return groups;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Results depend on the search term and cancellation, so they are passed through without
        /// caching.
        /// </summary>
        public DirectoryAccountSearchResult SearchDirectoryAccounts(UserInfo credentials, string searchBase, string term, bool includeGmsa, System.Threading.CancellationToken cancellationToken)
        {
            return _innerSecurityProvider.SearchDirectoryAccounts(credentials, searchBase, term, includeGmsa, cancellationToken);
        }

        /// <summary>
        /// Connection and domain checks always go to the directory.
        /// </summary>
        public bool VerifyConnection(UserInfo userInformation)
        {
            return _innerSecurityProvider.VerifyConnection(userInformation);
        }
        public bool VerifyDomain()
        {
            return _innerSecurityProvider.VerifyDomain();
        }

        /// <summary>
        /// A hit is answered from the stored password alone: a matching password gives true and a
        /// different one gives false without consulting the inner provider, and failureReason stays
        /// null. On a miss the inner provider decides, and only a success is remembered, so failed
        /// attempts go to the directory each time.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, out string failureReason)
        {
            failureReason = null;
            String key = this.GetUserKey(userInformation);
            byte[] passwordEncrypted;

            if (this._userVerificationCache.TryGetValue(this.GetUserKey(userInformation), out passwordEncrypted))
            {
                return userInformation.Password == EncryptionUtil.Decrypt(passwordEncrypted);
            }

            if (_logger != null)
            {
                _logger.CriticalInfo("CCSecuirtyProvider.VerifyUser()", "No credentials found in cache for user '" + userInformation.UserId +"'("+ userInformation.UserDn + ") ");
            }
            // Only this path can set failureReason.
            bool result = _innerSecurityProvider.VerifyUser(userInformation, out failureReason);

            if (result == true)
            {
                lock (_sync_mutex)
                {
                    // The indexer overwrites any earlier entry for the key.
                    this._userVerificationCache[key] = EncryptionUtil.Encrypt(userInformation.Password);
                }
            }
            return result;
        }
        /// <summary>
        /// Shares the cache of the other overload, keyed only by UserId and UserDn, so newUserDn,
        /// newUserName and isGroup do not affect a hit and isGroup is left unchanged on one. An
        /// exception from the inner provider is logged and turned into false instead of
        /// propagating, and nothing is cached then.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, string newUserDn, string newUserName, ref bool isGroup)
        {
            String key = this.GetUserKey(userInformation);
            byte[] passwordEncrypted;

            if (this._userVerificationCache.TryGetValue(key, out passwordEncrypted))
            {
                return userInformation.Password == EncryptionUtil.Decrypt(passwordEncrypted);
            }

            if (_logger != null)
            {
                _logger.CriticalInfo("CCSecuirtyProvider.VerifyUser()", "No credentials found in cache for user '" + userInformation.UserId + "'(" + userInformation.UserDn + ") ");
            }

            try
            {
                bool result = _innerSecurityProvider.VerifyUser(userInformation, newUserDn, newUserName, ref isGroup);

                if (result == true)
                {
                    lock (_sync_mutex)
                    {
                        this._userVerificationCache[key] = EncryptionUtil.Encrypt(userInformation.Password);
                    }

                    return result;
                }
                else
                    return false;
            }
            catch (System.Exception e)
            {
                if(_logger != null)
                {
                    _logger.Error("CCSecuirtyProvider.VerifyUser()", "Credentials could not be verified bue to error: " + e.Message);
                }
                return false;
            }
        }

        public bool VerifyGmsaUser(UserInfo userInformation, string newUserDn, string newUserName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A stored identity is returned when no password is stored for the key or the stored one
        /// matches; a mismatch returns null without asking the inner provider. On a miss, a
        /// non-null identity is stored together with the encrypted password in one locked step,
        /// keeping the two caches paired for that key.
        /// </summary>
        public IIdentity GetCacheIdentityOfUser(UserInfo adminUserInformation, out string failureReason)
        {
            failureReason = null;
            string userKey = this.GetUserKey(adminUserInformation);
            IIdentity identity;
            if (this._userIdentityCache.TryGetValue(userKey, out identity))
            {
                byte[] passwordEncrytpted;
                // The lookup must succeed before decrypting, so a missing password entry falls
                // through to returning the identity.
                if (this._userVerificationCache.TryGetValue(this.GetUserKey(adminUserInformation), out passwordEncrytpted) == true && adminUserInformation.Password != EncryptionUtil.Decrypt(passwordEncrytpted))
                {
                    if (_logger != null)
                    {
                        _logger.CriticalInfo("CCSecuirtyProvider.GetCacheIdentityOfUser()", "Password did not match for user id '" + adminUserInformation.UserId + "'(" + adminUserInformation.UserDn + ") ");
                    }
                    return null;
                }
                else
                {
                    return identity;
                }
            }
            if (_logger != null)
            {
                _logger.CriticalInfo("CCSecuirtyProvider.GetCacheIdentityOfUser()", "No credentials found in cache for user '" + adminUserInformation.UserId + "'(" + adminUserInformation.UserDn + ") ");
            }

            IIdentity userIdentity = _innerSecurityProvider.GetCacheIdentityOfUser(adminUserInformation, out failureReason);
            if (userIdentity != null)
            {
                lock (_sync_mutex)
                {
                    this._userIdentityCache[userKey] = userIdentity;
                    this._userVerificationCache[userKey] = EncryptionUtil.Encrypt(adminUserInformation.Password);
                }
            }
            return userIdentity;
        }

        /// <summary>
        /// Tries the stored group credentials first and goes to the inner provider only when none
        /// of the given groups matched; failureReason is set only on that second path.
        /// </summary>
        public Group AuthorizeUserUsingGroups(string userName, string pass, Group[] groups, out string failureReason)
        {
            failureReason = null;
            Group claimedMembership = ValidateGroupInCache(userName, pass, groups);
            if (claimedMembership == null)
            {
                return VerifyNodeForGroup(userName, pass, groups, out failureReason);

            }
            return claimedMembership;
        }

        /// <summary>
        /// Walks groups in array order and returns the first whose key has a stored password equal
        /// to pass, so with groups [A, B] both stored and matching, A is returned. Returns null for
        /// an empty array or when no stored password matches.
        /// </summary>
        private Group ValidateGroupInCache(string userName, string pass, Group[] groups)
        {
            foreach (Group @group in groups)
            {
                string key = GetRegisterGroupKey(userName, @group);
                if (_registeredCachedGroupsCredentials.ContainsKey(key))
                {
                    if (_registeredCachedGroupsCredentials.TryGetValue(key, out byte[] passwordEncrypted))
                    {
                        if (pass == EncryptionUtil.Decrypt(passwordEncrypted))
                        {
                            return @group;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Records the password only for the group the inner provider returned, not for every group
        /// passed in, so a later call is answered from cache only if that group is among the groups
        /// offered.
        /// </summary>
        private Group VerifyNodeForGroup(string userName, string pass, Group[] group, out string failureReason)
        {
            failureReason = null;
            Group result = _innerSecurityProvider.AuthorizeUserUsingGroups(userName, pass, group, out failureReason);
            if (result != null)
            {
                if (_logger != null)
                {
                    _logger.CriticalInfo("CCSecuirtyProvider.VerifyNodeForGroup()", "No credentials found in cache for group '" + result.Id + "'(" + result.DN + ") ");
                }
                lock (_sync_mutex)
                {
                    string key = GetRegisterGroupKey(userName, result);
                    // Both branches leave the key mapped to the newly encrypted password.
                    if (_registeredCachedGroupsCredentials.ContainsKey(key) == true)
                    {
                        this._registeredCachedGroupsCredentials[key] = EncryptionUtil.Encrypt(pass);

                    }
                    else
                    {
                        this._registeredCachedGroupsCredentials.Add(key, EncryptionUtil.Encrypt(pass));

                    }
                }
                return result;
            }
            return result;
        }

        /// <summary>
        /// A stored DN is returned without checking adminPass. On a miss the inner result is stored
        /// as returned, including null, and a later call with the same key gets that same value
        /// back without asking again.
        /// </summary>
        public string GetDNOfUser(string adminUserId, string adminPass, string userName, string searchBase)
        {
            string key = GetDNUserCacheKey(adminUserId, userName, searchBase);
            if(_dnUserCache.TryGetValue(key, out string dn))
            {
                return dn;
            }
            else
            {
                string dN = _innerSecurityProvider.GetDNOfUser(adminUserId, adminPass, userName, searchBase);
                lock (_sync_mutex)
                {
                    this._dnUserCache[key] = dN;
                }
                return dN;
            }
        }



        /// <summary>
        /// Follows the GetDNOfUser pattern: the first result for a user and search base is kept and
        /// returned for later calls.
        /// </summary>
        public string GetDomainName(UserInfo userInformation, string searchBase)
        {

            String key = this.GetUserDomainKey(userInformation, searchBase);
            string domainName;

            if (this._domainNameCache.TryGetValue(key, out domainName))
            {
                return domainName;
            }

            string strLdap = _innerSecurityProvider.GetDomainName(userInformation, searchBase);

            lock (_sync_mutex)
            {
                this._domainNameCache[key] = strLdap;
            }
            return strLdap;
        }

        /// <summary>
        /// Splits the ids into those already stored for this search base and those still needed,
        /// fetches only the missing ones in one inner call, and appends them after the hits. For
        /// example, ids [a, b, c] with only b stored yield [b] followed by what the inner provider
        /// returns for [a, c], so the order can differ from the input.
        /// </summary>
        public List<User> GetUserDNs(string[] userIds, UserInfo adminUserInformation, string searchBase)
        {
            List<User> result = new List<User>();
            List<String> leftUserIds = new List<string>();

            foreach (String userId in userIds)
            {
                String key = this.GetUserDNsCacheKey(userId, searchBase);
                User user;

                if (_userDNsCache.TryGetValue(key, out user))
                {
                    result.Add(user);
                    continue;
                }
                leftUserIds.Add(userId);
            }

            // When every id was a hit, the inner provider is not called and nothing is logged.
            if (leftUserIds.Count == 0) return result;

            if (_logger != null)
            {
                _logger.CriticalInfo("CCSecuirtyProvider.GetUserDNs", "Getting User DNs from security provider");
            }
            var users = _innerSecurityProvider.GetUserDNs(leftUserIds.ToArray(), adminUserInformation, searchBase);

            // Each returned user is stored under its own Id, so a later hit for a requested id
            // depends on that id matching the returned user's Id.
            foreach (User user in users)
            {
                string key = GetUserDNsCacheKey(user.Id, searchBase);

                lock (_sync_mutex)
                {
                    this._userDNsCache[key] = user;
                }
            }

            result.AddRange(users);
            return result;
        }

        public List<GmsaUser> GetGmsaUserDNs(string[] userIds, UserInfo adminUserInformation, string searchBase)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Mirrors GetUserDNs for groups: hits first, then one inner call for the remaining ids,
        /// each result stored under its own group Id.
        /// </summary>
        public List<Group> GetGroupDNs(string[] groupIds, UserInfo adminUserInformation, string searchBase)
        {
            List<Group> result = new List<Group>();
            List<String> leftGroupIds = new List<string>();

            foreach (String groupId in groupIds)
            {
                String key = GetGroupDNsCacheKey(groupId, searchBase);
                Group group;

                if (_groupDNsCache.TryGetValue(key, out group))
                {
                    result.Add(group);
                    continue;
                }
                leftGroupIds.Add(groupId);
            }

            // When every id was a hit, the inner provider is not called.
            if (leftGroupIds.Count == 0) return result;

            if (_logger != null)
            {
                _logger.CriticalInfo("CCSecuirtyProvider.GetGroupDNs", "Getting Group DNs from security provider");
            }
            List<Group> groups = _innerSecurityProvider.GetGroupDNs(leftGroupIds.ToArray(), adminUserInformation, searchBase);

            foreach (Group group in groups)
            {
                string key = GetGroupDNsCacheKey(group.Id, searchBase);

                lock (_sync_mutex)
                {
                    this._groupDNsCache[key] = group;
                }
            }

            result.AddRange(groups);
            return result;
        }

        /// <summary>
        /// Combining the user name with both the group Id and DN gives one user a separate stored
        /// password per group.
        /// </summary>
        private string GetRegisterGroupKey(string userName, Group group)
        {
            return userName + ":" + group.Id + ":" + group.DN;
        }
        /// <summary>
        /// Shared by _userVerificationCache and _userIdentityCache, which is what lets
        /// GetCacheIdentityOfUser and VerifyUser see each other's entries.
        /// </summary>
        private string GetUserKey(UserInfo userInformation)
        {
            return userInformation.UserId + "|" + userInformation.UserDn;
        }
        /// <summary>
        /// Used both for domain names and for the domain user listing fallback.
        /// </summary>
        private string GetUserDomainKey(UserInfo userInformation, string searchBase)
        {
            return userInformation.UserId + "|" + userInformation.UserDn + "|" + searchBase;
        }
        /// <summary>
        /// Same format as GetUserDomainKey but used with a separate dictionary, so equal keys do
        /// not clash.
        /// </summary>
        private string GetGroupDomainKey(UserInfo userInformation, string searchBase)
        {
            return userInformation.UserId + "|" + userInformation.UserDn + "|" + searchBase;
        }
        /// <summary>
        /// Admin credentials are left out, so any caller asking about the same id and search base
        /// shares the entry.
        /// </summary>
        private String GetUserDNsCacheKey(String userId, String searchBase)
        {
            return userId + "|" + searchBase;
        }

        private String GetGroupDNsCacheKey(String groupId, String searchBase)
        {
            return groupId + "|" + searchBase;
        }

        /// <summary>
        /// Includes the admin id, so different admins asking for the same user under the same
        /// search base get separate entries.
        /// </summary>
        private String GetDNUserCacheKey(String adminId, String userName, String searchBase)
        {
            return "(" + adminId + "|" + userName + "|" + searchBase + ")";
        }
    }
}
