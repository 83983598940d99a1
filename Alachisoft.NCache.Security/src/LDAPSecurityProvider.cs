/*
 * Authenticates users, resolves their group membership and lists users, groups and gMSA accounts
 * by speaking LDAP v3 to an Active Directory primary controller and an optional secondary.
 * Initialize sets both controllers and must run before anything else. No connection is kept
 * between calls: each helper opens, binds and disposes its own LdapConnection, usually binding as
 * "userId@domain" with the domain taken from the DC= parts of a DN. Most public methods ask
 * IsPrimaryDCAvailable which controller to try and call a matching FromDomain helper. On an
 * LdapException saying the server is unavailable, they flip UseSecondary, stamp _switchOverTime
 * and retry once on the other controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Principal;
using System.DirectoryServices;
using System.Collections.Specialized;
using System.DirectoryServices.ActiveDirectory;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Security
{
    /// <summary>
    /// Holds only endpoint settings, failover state and the last principal built. These fields are
    /// shared by every call on the same instance, so one call's failover changes where the next
    /// call goes.
    /// </summary>
    public class LDAPSecurityProvider : ISecurityProvider
    {
        /// <summary>
        /// InitPrincipal replaces this on each successful GetCacheIdentityOfUser. A failed lookup
        /// leaves the previous principal in place.
        /// </summary>
        private IPrincipal _principal;
        /// <summary>
        /// Primary host and port. Only Initialize sets them, and every helper reads them when it
        /// opens a connection to the primary.
        /// </summary>
        private string _domainController;
        private int _port;
        private int _secondaryPort;
        /// <summary>
        /// May be null or empty. SecondaryDCConfigured then reports false and no fallback branch
        /// uses the secondary endpoint.
        /// </summary>
        private string _secondaryDomainController;
        /// <summary>
        /// Null until the first failover. While it has no value IsPrimaryDCAvailable ignores
        /// UseSecondary, and once set it starts the 60-second window.
        /// </summary>
        private DateTime? _switchOverTime;
        /// <summary>
        /// May be null if Initialize was given null. Every use in this class checks for null first.
        /// </summary>
        private ILogger _logger;

        public LDAPSecurityProvider()
        {

        }

        #region [ Properties ]

        /// <summary>
        /// True once Initialize has run with a non-null primary controller name. It does not look
        /// at the port or the secondary.
        /// </summary>
        public bool IsInitialized => DomainController != null;

        public string DomainController => _domainController;

        public int Port => _port;

        public string SecondaryDomainController => _secondaryDomainController;

        public int SecondaryPort => _secondaryPort;

        public IPrincipal Principal
        {
            get { return _principal; }
            set { _principal = value; }
        }

        /// <summary>
        /// The failover catch blocks write this. It becomes true when the primary just failed and
        /// false when the secondary did. Only IsPrimaryDCAvailable reads it, and only together with
        /// EnableSwitchOverToSecondary and _switchOverTime.
        /// </summary>
        public bool UseSecondary
        {
            get;
            set;
        }

        /// <summary>
        /// Nothing in this class sets it. While it is false IsPrimaryDCAvailable always answers
        /// true, so every call starts on the primary and reaches the secondary only through the
        /// retry inside a catch block.
        /// </summary>
        public bool EnableSwitchOverToSecondary
        {
            get;
            set;
        }

        /// <summary>
        /// A null or empty secondary name counts as not configured. Every fallback branch checks
        /// this before touching the secondary fields.
        /// </summary>
        public bool SecondaryDCConfigured
        {
            get
            {
                if (string.IsNullOrEmpty(_secondaryDomainController))
                    return false;

                return true;
            }

        }

        #endregion

        #region [ Implementation of ISecurityProvider ]

        /// <summary>
        /// Builds a CacheIdentity from the user's own directory entry and stores a matching
        /// principal. Any exception is logged with the user id and DN and turned into a null
        /// return. failureReason is always left empty, so callers can detect failure only by the
        /// null identity.
        /// </summary>
        public IIdentity GetCacheIdentityOfUser(UserInfo adminUserInformation, out string failureReason)
        {
            IIdentity identity = null;
            failureReason = string.Empty;
            bool primaryDCAvailable = false;

            try
            {
                // Opens a Kerberos connection to the primary with the plain UserId.
                // GetLdapEntryFromDomain sends no requests on it: it builds and binds its own
                // connection to the controller it picks.
                using (LdapConnection ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port), new NetworkCredential(adminUserInformation.UserId, adminUserInformation.Password), AuthType.Kerberos))
                {
                    SearchResultEntry searEntry = GetLDAPEntry(adminUserInformation, ldapConnection, ref primaryDCAvailable);
                    identity = new CacheIdentity(searEntry);

                    // Must run after the identity exists, because the principal wraps that
                    // identity. It reads memberOf from the same entry.
                    InitPrincipal(identity, searEntry);
                    ldapConnection.Dispose();
                }
            }
            catch (Exception e)
            {
                if (_logger != null) _logger.Error(nameof(LDAPSecurityProvider), $"Failed to authenticate '{adminUserInformation.UserId}'(UserDN:{adminUserInformation.UserDn}). {e}");

                identity = null;
            }
            return identity;
        }

        /// <summary>
        /// Ignores userInformation and turns the search base into a dotted name through
        /// ExtractDomainName.
        /// </summary>
        public string GetDomainName(UserInfo userInformation, string searchBase)
        {
            return ExtractDomainName(searchBase);
        }

        /// <summary>
        /// Passes both controller endpoints and a factory to DirectoryAccountQuery.Execute. The
        /// lambda creates a WindowsDirectorySearchConnection for whatever host, port and
        /// credentials it is given. The failover state in this class is neither passed nor updated
        /// here.
        /// </summary>
        public DirectoryAccountSearchResult SearchDirectoryAccounts(UserInfo credentials, string searchBase, string term, bool includeGmsa, System.Threading.CancellationToken cancellationToken)
        {
            return DirectoryAccountQuery.Execute(credentials, searchBase, term, includeGmsa, _domainController, _port, _secondaryDomainController, _secondaryPort,
                (host, port, user, password) => new WindowsDirectorySearchConnection(host, port, user, password), cancellationToken);
        }

        /// <summary>
        /// Only stores values. It contacts no controller and does not reset UseSecondary or
        /// _switchOverTime, so re-initialising keeps any failover window already running. The
        /// secondary port defaults to 389, the standard plain LDAP port.
        /// </summary>
        public void Initialize(ILogger logger, string domainController, int port, string secondaryDomainController = null, int secondaryPort = 389)
        {
            _domainController = domainController;
            _port = port;
            _secondaryDomainController = secondaryDomainController;
            _secondaryPort = secondaryPort;
            _logger = logger;
        }

        /// <summary>
        /// Returns true when the user's own entry can be read with the user's credentials. It
        /// returns false with "AuthorizationFailed" when the lookup yields no entry. On an
        /// exception failureReason is set before the rethrow; as an out parameter, the caller's
        /// variable already holds that text when the exception arrives.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, out string failureReason)
        {
            bool isGroup = false;
            try
            {
                using (LdapConnection ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port), new NetworkCredential(userInformation.UserId, userInformation.Password), AuthType.Kerberos))
                {
                    SearchResultEntry search = GetLDAPEntry(userInformation, ldapConnection, ref isGroup);
                    ldapConnection.Dispose();
                    if (search == null)
                    { 
                        failureReason = "AuthorizationFailed";
                        return false;
                    }

                    failureReason = "";
                    return true;
                }
            }
            catch (Exception e)
            {
                failureReason = "AuthenticationFailed " + e.Message;

                if (_logger != null) _logger.Error(nameof(LDAPSecurityProvider), $"Failed to authenticate '{userInformation.UserId}'(UserDN:{userInformation.UserDn}). {e}");

                throw;
            }
        }

        /// <summary>
        /// Checks that the object named newUserName exists at newUserDn, reading it with
        /// userInformation's credentials. GetLDAPEntry only ever sets isGroup to true, so the
        /// caller must start it at false. Exceptions go to the event log and the logger and are
        /// then rethrown.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, string newUserDn, string newUserName, ref bool isGroup)
        {
            try
            {
                using (LdapConnection ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port), new NetworkCredential(userInformation.UserId, userInformation.Password), AuthType.Kerberos))
                {
                    SearchResultEntry search = GetLDAPEntry(userInformation, ldapConnection, ref isGroup, newUserDn, newUserName);
                    ldapConnection.Dispose();
                    if (search == null)
                        return false;

                    return true;
                }
            }
            catch (Exception e)
            {
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);

                if (_logger != null) _logger.Error(nameof(LDAPSecurityProvider), "Failed to authenticate '" + userInformation.UserId + "'(UserDN:" + userInformation.UserDn + "). " + e.Message);

                throw;
            }
        }

        /// <summary>
        /// Lists every gMSA account below newUserDn, used as the search base, and looks for one
        /// whose account name and DN both match. An empty newUserDn gives an empty list and so
        /// false. Any exception, including a failed bind, is logged and also gives false instead of
        /// propagating.
        /// </summary>
        public bool VerifyGmsaUser(UserInfo userInformation, string newUserDn, string newUserName)
        {
            try
            {
                var gmsaUsers = GetAllDomainGmsaUsers(userInformation, newUserDn);
                if (gmsaUsers != null)
                {
                    foreach (var gmsaUser in gmsaUsers)
                    {
                        // Both comparisons ignore case, and both DNs are trimmed first, so
                        // surrounding spaces do not matter. Otherwise the names must be equal in
                        // full, so "svc" does not match an account named "svc$".
                        if (gmsaUser.Id.Equals(newUserName, StringComparison.InvariantCultureIgnoreCase) && gmsaUser.DN.Trim().Equals(newUserDn.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_logger != null) _logger.Error("GMSASecurityProvider", $"Failed to retrieve GMSA users for '{userInformation.UserId}'(UserDN:{userInformation.UserDn}). {e}");

                return false;
            }
            return false;
        }


        /// <summary>
        /// Returns every non-computer user account under searchBase. If the primary is being
        /// skipped and no secondary exists, nothing is queried and null is returned. An
        /// LdapException that is not an unavailable-server error is rethrown. One that is gets a
        /// single retry on the other controller; if that retry throws, the exception leaves this
        /// method, because a throw inside a catch block is not caught by its sibling catch.
        /// </summary>
        public List<User> GetAllDomainUsers(UserInfo adminUserInformation, string searchBase)
        {
            List<User> userDNs = null;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    userDNs = GetAllUsersFromDomain(true, adminUserInformation, searchBase);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        userDNs = GetAllUsersFromDomain(false, adminUserInformation, searchBase);
                    }
                }
            }

            catch (LdapException e)
            {
                // Failover depends on the exception's message text, so only errors whose message
                // contains this phrase switch controllers.
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    string msg = primaryServerUp ? "Primary LDP server is down " : "Secondary LDP Server is down";

                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.GetAllDomainUsers", msg);
                    }

                    // primaryServerUp records which controller was just tried. True means the
                    // primary failed, so UseSecondary becomes true and the retry goes to the
                    // secondary. False means the secondary failed, and the retry goes back to the
                    // primary.
                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;
                    userDNs = GetAllUsersFromDomain(!primaryServerUp, adminUserInformation, searchBase);
                }
                else
                {
                    throw e;
                }

                // Runs only after the retry succeeded, so the original LdapException is logged
                // even though a result is returned.
                if (_logger != null)
                {
                    _logger.Error(nameof(LDAPSecurityProvider), e.ToString());
                }
            }
            catch (Exception e)
            {
                // Non-LDAP failures go to both the logger and the Windows event log before being
                // rethrown.
                if (_logger != null)
                {
                    _logger.Error(nameof(LDAPSecurityProvider), e.ToString());
                }
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                throw e;
            }
            return userDNs;
        }

        /// <summary>
        /// Same flow as GetAllDomainUsers, but for gMSA accounts. An empty searchBase returns an
        /// empty list without contacting any controller.
        /// </summary>
        public List<GmsaUser> GetAllDomainGmsaUsers(UserInfo adminUserInformation, string searchBase)
        {
            List<GmsaUser> userDNs = null;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    userDNs = GetAllGmsaUsersFromDomain(true, adminUserInformation, searchBase);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        userDNs = GetAllGmsaUsersFromDomain(false, adminUserInformation, searchBase);
                    }
                }
            }

            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    string msg = primaryServerUp ? "Primary LDP server is down " : "Secondary LDP Server is down";

                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.GetAllDomainUsers", msg);
                    }

                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;
                    userDNs = GetAllGmsaUsersFromDomain(!primaryServerUp, adminUserInformation, searchBase);
                }
                else
                {
                    throw e;
                }

                if (_logger != null)
                {
                    _logger.Error(nameof(LDAPSecurityProvider), e.ToString());
                }
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.Error(nameof(LDAPSecurityProvider), e.ToString());
                }
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                throw e;
            }
            return userDNs;
        }

        /// <summary>
        /// Resolves each given account name to a User carrying its DN. Unlike GetAllDomainUsers, a
        /// non-LDAP exception is only written to the event log and turned into null. An
        /// LdapException rethrown by the handler or raised by the retry still propagates. Names
        /// that are not found are simply absent from the list.
        /// </summary>
        public List<User> GetUserDNs(string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<User> userDNs = null;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    userDNs = GetUserDNsFromDomain(true, userIds, adminUserInfo, searchBase);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        userDNs = GetUserDNsFromDomain(false, userIds, adminUserInfo, searchBase);
                    }
                }
            }

            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    string msg = primaryServerUp ? "Primary LDP server is down " : "Secondary LDP Server is down";

                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.GetUserDNs", msg);
                    }

                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;
                    userDNs = GetUserDNsFromDomain(!primaryServerUp, userIds, adminUserInfo, searchBase);
                }
                else
                {
                    throw e;
                }

                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider.GetUserDNs", e.ToString());
                }
            }
            catch (Exception e)
            {
                // Only exceptions thrown by the try block reach this point. Exceptions raised
                // inside the LdapException handler above bypass it.
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                userDNs = null;
            }


            return userDNs;
        }

        /// <summary>
        /// gMSA variant of GetUserDNs with the same error handling. The lookup matches on
        /// sAMAccountName alone, so any object with that name comes back as a GmsaUser.
        /// </summary>
        public List<GmsaUser> GetGmsaUserDNs(string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<GmsaUser> userDNs = null;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    userDNs = GetGmsaUserDNsFromDomain(true, userIds, adminUserInfo, searchBase);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        userDNs = GetGmsaUserDNsFromDomain(false, userIds, adminUserInfo, searchBase);
                    }
                }
            }

            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    string msg = primaryServerUp ? "Primary LDP server is down " : "Secondary LDP Server is down";

                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.GetUserDNs", msg);
                    }

                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;
                    userDNs = GetGmsaUserDNsFromDomain(!primaryServerUp, userIds, adminUserInfo, searchBase);
                }
                else
                {
                    throw e;
                }

                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider.GetUserDNs", e.ToString());
                }
            }
            catch (Exception e)
            {
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                userDNs = null;
            }


            return userDNs;
        }

        /// <summary>
        /// Tests whether userInformation can bind with its DN and password.
        /// VerifyConnectionToDomain already maps most errors to false. It rethrows only an
        /// unavailable primary when a secondary exists, and that case lands in the handler below
        /// for the retry. Any other exception gives false.
        /// </summary>
        public bool VerifyConnection(UserInfo userInformation)
        {
            bool connection = true;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    return connection = VerifyConnectionToDomain(true, userInformation);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        return connection = VerifyConnectionToDomain(false, userInformation);
                    }
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    string msg = primaryServerUp ? "Primary LDP server is down " : "Secondary LDP Server is down";

                    _logger?.Error("LDAPSecurityProvider.VerifyConnection", msg);

                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;

                    connection = VerifyConnectionToDomain(!primaryServerUp, userInformation);
                }
                else if (_logger != null)
                    _logger.Error(nameof(LDAPSecurityProvider), e.ToString());

                primaryServerUp = false;

                return connection;
            }
            catch
            {
                primaryServerUp = false;
                connection = false;
                return connection;
            }

            return connection;
        }

        /// <summary>
        /// Checks only that a controller answers a bind; no user credentials are involved. It
        /// follows the same failover pattern but does not stamp _switchOverTime. The UseSecondary
        /// it sets therefore affects IsPrimaryDCAvailable only if another method recorded a switch
        /// time earlier.
        /// </summary>
        public bool VerifyDomain()
        {
            bool connection = true;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    return connection = VerifyDomainControllerStatus(true);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        return connection = VerifyDomainControllerStatus(false);
                    }
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    string msg = primaryServerUp ? "Primary LDP server is down " : "Secondary LDP Server is down";

                    if (_logger != null)
                        _logger.Error("LDAPSecurityProvider.VerifyConnection", msg);

                    UseSecondary = primaryServerUp;

                    connection = VerifyDomainControllerStatus(!primaryServerUp);
                }
                else if (_logger != null)
                    _logger.Error(nameof(LDAPSecurityProvider), e.ToString());

                primaryServerUp = false;

                return connection;
            }
            catch
            {
                primaryServerUp = false;
                connection = false;
                return connection;
            }

            return connection;

        }

        /// <summary>
        /// Finds which configured group grants the user access, binding as the user rather than an
        /// admin. VerifyUserGroup fills failureReason even when it throws, since out parameters
        /// write through to the caller. An LdapException that is not an unavailable-server error is
        /// swallowed and null is returned. Any other exception is rethrown unchanged.
        /// </summary>
        public Group AuthorizeUserUsingGroups(string userName, string pass, Group[] groups, out string failureReason)
        {
            failureReason = null;
            Group group = null;
            bool primPortUp = true;
            try
            {
                if (IsPrimaryDCAvailable())
                    group = VerifyUserGroup(true, userName, groups, pass, out failureReason);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primPortUp = false;
                        group = VerifyUserGroup(false, userName, groups, pass, out failureReason);
                    }
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    // As in the other methods, primPortUp tells which controller just failed, so
                    // the retry targets the other one.
                    UseSecondary = primPortUp;
                    _switchOverTime = DateTime.Now;
                    group = VerifyUserGroup(!primPortUp, userName, groups, pass, out failureReason);
                }
            }
            catch(Exception ex)
            {
                throw;
            }

            return group;
        }

        /// <summary>
        /// Recursively search for a user's group membership, starting from the user.
        /// </summary>
        /// <param name="searchBase"></param>
        /// <param name="userName"></param>
        /// <param name="configGroups"></param>
        /// <param name="failureReason"></param>
        /// <returns>The parent group of the user or null if access is denied.</returns>
        /// <returns>The first group out of configured groups encountered, starting from the user and moving up the hierarchy (passed group configuration).</returns>
        public Group FindLastParentGroup(LdapConnection ldapConnection, string searchBase, string userName, out string failureReason, Group[] groups, ref HashSet<string> visitedUsersOrGroup)
        {
            // First, get the LDAP entry for the current "userName" (note it could be a group name also)
            var searchRequest = new SearchRequest(searchBase, $"(sAMAccountName={EscapeLdapFilterValue(userName)})", System.DirectoryServices.Protocols.SearchScope.Subtree);
            // memberOf gives the direct group DNs. primaryGroupID and objectSid are requested
            // because Active Directory leaves the primary group out of memberOf, so it has to be
            // rebuilt from the SID.
            searchRequest.Attributes.Add("memberOf");
            searchRequest.Attributes.Add("primaryGroupID");
            searchRequest.Attributes.Add("objectSid");

            // Runs a subtree search for the account name, which is a group name on recursive
            // calls. Only the first entry returned is used.
            var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);

            if (searchResponse.Entries.Count > 0)
            {
                var entry = searchResponse.Entries[0];

                // --- STEP 1: Check the Primary Group ---
                string primaryGroupDn = GetPrimaryGroup(ldapConnection, searchBase, entry);
                // The primary group is checked before memberOf, so a configured group that is the
                // user's primary group wins over any other match. DNs are compared ordinally,
                // ignoring case.
                if (primaryGroupDn != null)
                {
                    foreach (var cfgGroup in groups)
                    {
                        if (string.Equals(primaryGroupDn, cfgGroup.DN, StringComparison.OrdinalIgnoreCase))
                        {
                            failureReason = null;
                            return cfgGroup; // Found match in Primary Group
                        }
                    }
                }
                
                // --- STEP 2: Check the 'memberOf' Attributes ---
                var memberOfAttr = entry.Attributes["memberof"];

                // An entry without memberOf skips straight to the AuthorizationFailed result
                // below.
                if (memberOfAttr != null)
                {
                    var memberOf = memberOfAttr.GetValues(typeof(string))?.OfType<string>().ToArray();

                    // First, check if the user is a member of any of the saveConfig groups
                    foreach (var configGroup in groups)
                    {
                        // Every direct membership is checked against every configured group before
                        // any recursion, so a direct match always beats a nested one. Among direct
                        // matches, the first group in the configured array wins.
                        if (memberOf.Any(userGroup => userGroup.ToLower() == configGroup.DN.ToLower()))
                        {
                            failureReason = null;
                            return configGroup;
                        }
                    }

                    // If not directly a member, move up the hierarchy and check the parent groups
                    foreach (var group in memberOf)
                    {
                        // Takes the text between "CN=" and the first comma. For
                        // "CN=Ops,OU=Groups,DC=corp,DC=local": start is 0+3 = 3, the first comma
                        // is at 6, the length is 6-3 = 3, giving "Ops". The next level searches
                        // that CN as a sAMAccountName.
                        var groupName = group.Substring(group.IndexOf("CN=") + 3, group.IndexOf(",") - (group.IndexOf("CN=") + 3));

                        // Cycle detection for nested groups
                        if (visitedUsersOrGroup == null)
                            visitedUsersOrGroup = new HashSet<string>();

                        // HashSet.Add returns false for a name already seen. This stops cycles in
                        // nested groups and avoids walking a group twice when two paths reach it.
                        // The set uses the default case-sensitive comparer, and the ref parameter
                        // shares it across the whole walk.
                        if (!visitedUsersOrGroup.Add(groupName))
                        {
                            if (_logger != null && _logger.IsErrorEnabled)
                                _logger.Error(nameof(LDAPSecurityProvider)+"."+nameof(FindLastParentGroup), $"Skipping Group '{group}' - CN '{groupName}' - Username {userName} - Current Already Visited Users or Group Count: {visitedUsersOrGroup.Count} - Group Count {groups.Length}");
                            continue;
                        }

                        // The walk is depth-first: the first nested branch that reaches a
                        // configured group returns at once. Each recursive call overwrites
                        // failureReason, which ends as null on success.
                        var result = FindLastParentGroup(ldapConnection, searchBase, groupName, out failureReason, groups, ref visitedUsersOrGroup);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }

            // Reached when the name is not found, or no primary group, memberOf value or nested
            // branch matched.
            failureReason = "AuthorizationFailed";
            return null;
        }

        /// <summary>
        /// Retrieves the Distinguished Name of the User's Primary Group.
        /// </summary>
        private string GetPrimaryGroup(LdapConnection ldapConnection, string searchBase, SearchResultEntry userEntry)
        {
            // Returns the primary group's DN. It returns null when either attribute is missing or
            // no object has the rebuilt SID.
            var primaryGroupAttr = userEntry.Attributes["primaryGroupID"];
            var objectSidAttr = userEntry.Attributes["objectSid"];

            if (primaryGroupAttr == null || objectSidAttr == null)
                return null;

            // primaryGroupID holds the relative ID of the primary group. It is read back as text
            // and converted here.
            int primaryGroupToken = Convert.ToInt32(primaryGroupAttr[0]);
            var sid = new SecurityIdentifier((byte[])objectSidAttr[0], 0);
            string sidString = sid.Value;

            // Construct the SID of the Primary Group (Replace last RID)
            int lastDashIndex = sidString.LastIndexOf('-');
            // Replaces the last dash-separated part of the user's SID with that ID. Example: user
            // S-1-5-21-10-20-30-1104 with primaryGroupID 600 keeps "S-1-5-21-10-20-30-" and
            // appends "600", giving S-1-5-21-10-20-30-600.
            string groupSidString = sidString.Substring(0, lastDashIndex + 1) + primaryGroupToken.ToString();

            // Fetch Group DN
            var searchRequest = new SearchRequest(searchBase, $"(objectSid={SidToLdapHex(groupSidString)})", System.DirectoryServices.Protocols.SearchScope.Subtree);
            // The filter built just above matches objectSid by its binary form from SidToLdapHex,
            // because the attribute is stored as bytes rather than S-1-... text. The first hit's
            // DN is returned.
            var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);

            if (searchResponse.Entries.Count > 0)
            {
                // Standard System.DirectoryServices.Protocols.DN
                return searchResponse.Entries[0].DistinguishedName;
            }
             
            return null;
        }

        /// <summary>
        /// Writes each byte of the SID's binary form as a backslash plus two upper-case hex digits,
        /// the escape LDAP filters use for binary values. S-1-5-21-10-20-30-600 gives 28 bytes
        /// starting "\01\05\00\00\00\00\00\05\15\00\00\00\0A". That is revision 1, five
        /// sub-authorities, authority 5, then 21 and 10 as little-endian 32-bit values.
        /// </summary>
        private string SidToLdapHex(string sidString)
        {
            var sid = new SecurityIdentifier(sidString);
            byte[] sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            var sb = new System.Text.StringBuilder();
            foreach (var b in sidBytes)
            {
                sb.Append("\\");
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks up the DN of userName by binding as the admin. It returns an empty string when
        /// nothing is found or no controller is tried. An LdapException other than an unavailable
        /// server is swallowed with the same empty result. Other exceptions are rethrown.
        /// </summary>
        public string GetDNOfUser(string adminUserId, string adminPass, string userName, string searchBase)
        {
            string userDN = string.Empty;
            bool primPortUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    userDN = GetDNfromDomain(true, adminUserId, adminPass, userName, searchBase);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primPortUp = false;
                        userDN = GetDNfromDomain(false, adminUserId, adminPass, userName, searchBase);
                    }
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    UseSecondary = primPortUp;
                    _switchOverTime = DateTime.Now;
                    userDN = GetDNfromDomain(!primPortUp, adminUserId, adminPass, userName, searchBase);
                }
            }
            catch (Exception e)
            {
                throw;
            }


            return userDN;
        }

        /// <summary>
        /// Lists every group under searchBase with the same failover flow. A non-LDAP exception
        /// goes to the event log and yields null. The rethrow in the LdapException handler, and any
        /// failure of the retry, propagate to the caller.
        /// </summary>
        public List<Group> GetAllDomainGroups(UserInfo adminUserInformation, string searchBase)
        {
            List<Group> groupsDNs = null;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    groupsDNs = GetAllGroupsFromDomain(true, adminUserInformation, searchBase);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        groupsDNs = GetAllGroupsFromDomain(false, adminUserInformation, searchBase);
                    }
                }
            }

            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;
                    groupsDNs = GetAllGroupsFromDomain(!primaryServerUp, adminUserInformation, searchBase);
                }
                else
                {
                    throw e;
                }
            }
            catch (Exception e)
            {
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                groupsDNs = null;
            }

            return groupsDNs;
        }

        /// <summary>
        /// Resolves account names to Group objects through GetGroupDNsFromDomain, which binds with
        /// the admin UserId exactly as given rather than as userId@domain. Error handling matches
        /// GetAllDomainGroups.
        /// </summary>
        public List<Group> GetGroupDNs(string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<Group> groupDNs = null;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                    groupDNs = GetGroupDNsFromDomain(true, userIds, adminUserInfo, searchBase);
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        groupDNs = GetGroupDNsFromDomain(false, userIds, adminUserInfo, searchBase);
                    }
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;
                    groupDNs = GetGroupDNsFromDomain(!primaryServerUp, userIds, adminUserInfo, searchBase);
                }
                else
                {
                    throw e;
                }

            }
            catch (Exception e)
            {
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                groupDNs = null;
            }

            return groupDNs;
        }

        #endregion

        #region [ Helper Functions ]

        /// <summary>
        /// Binds as the user on the chosen controller, then walks group membership with
        /// FindLastParentGroup. The user name loses any "DOMAIN\" prefix. For "CORP\alice" the last
        /// backslash is at 4 and Substring(5) gives "alice". A name without a backslash gives -1
        /// and stays whole.
        /// </summary>
        private Group VerifyUserGroup(bool usePrimaryController, string userName, Group[] groups, string pass, out string failureReason)
        {
            failureReason = String.Empty;
            string searchBase = String.Empty;
            var index = userName.LastIndexOf(@"\", userName.Length);
            userName = userName.Substring(index + 1);
            LdapConnection ldapConnection;

            if (usePrimaryController)
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port));
            else
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_secondaryDomainController, _secondaryPort));

            ldapConnection.AuthType = AuthType.Kerberos;
            ldapConnection.SessionOptions.ProtocolVersion = 3;

            // Tries binding as user@domain for each configured group's domain, in array order. The
            // first bind that succeeds fixes the search base from that group's DN and ends the
            // loop. Failures on earlier groups are skipped. Only a failure on the last group sets
            // failureReason and rethrows. With an empty groups array no bind is tried and
            // searchBase stays empty.
            for (int i = 0; i < groups.Length; i++)
            {
                try
                {
                    string domain = GetDomainfromDN(groups[i].DN);
                    domain = userName + "@" + domain;
                    ldapConnection.Bind(new NetworkCredential(domain, pass));
                    searchBase = GetSearchBaseFromDN(groups[i].DN);
                }
                catch (Exception e)
                {
                    if (i >= groups.Length - 1)
                    {
                        failureReason = "AuthenticationFailed " + e.Message;
                        throw;
                    }
                    else
                    {
                        continue;
                    }
                }

                break;
            }

            HashSet<string> visitedUsersOrGroup = new HashSet<string>();

            // A fresh visited set for each authorization keeps cycle tracking from carrying over
            // between calls.
            Group resultGroup = FindLastParentGroup(ldapConnection, searchBase, userName, out failureReason, groups, ref visitedUsersOrGroup);
            ldapConnection.Dispose();
            return resultGroup;
        }

        /// <summary>
        /// Keeps only the DC= components of a DN. The separator starts as a space, so
        /// "CN=Ops,OU=Groups,DC=corp,DC=local" yields " DC=corp,DC=local". A space precedes the
        /// first DC part and commas join the rest.
        /// </summary>
        private static string GetSearchBaseFromDN(string dn)
        {
            var tokens = dn.Split(',');
            var searchBase = String.Empty;
            var seperator = ' ';

            foreach (var t in tokens)
            {
                if (!string.IsNullOrEmpty(searchBase))
                    seperator = ',';

                if (t.Split('=')[0].Equals("dc", StringComparison.InvariantCultureIgnoreCase))
                    searchBase += seperator + t;
            }

            return searchBase;
        }

        /// <summary>
        /// Binds as the admin on the chosen controller. It returns the distinguishedName of the
        /// first entry whose sAMAccountName matches, or an empty string. The finally disposes the
        /// connection, so bind and search failures reach GetDNOfUser after cleanup. No AuthType is
        /// set, so the library default applies.
        /// </summary>
        private string GetDNfromDomain(bool usePrimaryController, string adminUserId, string adminPass, string userName, string searchbase)
        {
            string userDN = string.Empty;

            LdapConnection ldapConnection;

            if (usePrimaryController)
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port));
            else
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_secondaryDomainController, _secondaryPort));

            try
            {
                string domain = GetDomainfromDN(searchbase);
                domain = adminUserId + "@" + domain;
                ldapConnection.Bind(new NetworkCredential(domain, adminPass));

                var searchRequest = new SearchRequest(searchbase, "(sAMAccountName=" + EscapeLdapFilterValue(userName) + ")", System.DirectoryServices.Protocols.SearchScope.Subtree);
                var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);
                if (searchResponse.Entries.Count > 0)
                {
                    // The request names no attributes, so the server returns all user attributes,
                    // distinguishedName among them. If that attribute is missing, the result is
                    // empty.
                    var entry = searchResponse.Entries[0].Attributes["distinguishedName"];
                    if (entry != null)
                    {
                        userDN = entry.GetValues(typeof(string))[0].ToString();
                        return userDN;
                    }
                }
                
            }
            finally
            {
                ldapConnection.Dispose();
            }
            return userDN;
        }

        /// <summary>
        /// Lists groups in pages of 1000 using the paged-results control. The server returns an
        /// opaque cookie after each page and an empty one after the last. Entries missing
        /// sAMAccountName or distinguishedName are skipped.
        /// </summary>
        private List<Group> GetAllGroupsFromDomain(bool usePrimaryController, UserInfo adminUserInformation, string searchBase)
        {
            List<Group> groupDNs = null;
            using (LdapConnection ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(usePrimaryController ? _domainController : _secondaryDomainController, usePrimaryController ? _port : _secondaryPort)))
            {
                groupDNs = new List<Group>();
                ldapConnection.AuthType = AuthType.Kerberos;
                ldapConnection.SessionOptions.ProtocolVersion = 3;

                string domain = GetDomainfromDN(searchBase);
                domain = adminUserInformation.UserId + "@" + domain;
                ldapConnection.Bind(new NetworkCredential(domain, adminUserInformation.Password));

                byte[] cookie = null;
                int pageSize = 1000;
                do
                {
                    var searchRequest = new SearchRequest(searchBase, "(objectClass=group)", System.DirectoryServices.Protocols.SearchScope.Subtree);
                    searchRequest.Controls.Clear();
                    PageResultRequestControl pageControl = new PageResultRequestControl();
                    pageControl.PageSize = pageSize;
                    // The first request carries a null cookie to start paging. Each later request
                    // sends back the cookie from the previous response.
                    pageControl.Cookie = cookie;
                    searchRequest.Controls.Add(pageControl);

                    var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);

                    // Results are paged, so the server's size limit does not cap how many groups
                    // come back.
                    foreach (SearchResultEntry searchEntry in searchResponse.Entries)
                    {
                        string userId = null, userDn = null;

                        if (searchEntry.Attributes.Contains("sAMAccountName"))
                            userId = searchEntry.Attributes["sAMAccountName"][0].ToString();
                        if (searchEntry.Attributes.Contains("distinguishedName"))
                            userDn = searchEntry.Attributes["distinguishedName"][0].ToString();

                        if (userId != null && userDn != null)
                            groupDNs.Add(new Group(userId, userDn));
                    }

                    // Takes the page response as the first control of each response. Its cookie
                    // drives the loop condition below.
                    PageResultResponseControl pageResponse = (PageResultResponseControl)searchResponse.Controls[0];
                    cookie = pageResponse.Cookie;

                } while (cookie != null && cookie.Length != 0);

            }

            return groupDNs;
        }

        /// <summary>
        /// Binds with the admin UserId as given and the library's default AuthType, then runs one
        /// subtree search per requested name. Names with no match or missing attributes are
        /// skipped, so the result can be shorter than userIds. Order follows userIds, only the
        /// first entry per name is used, and no objectClass filter applies.
        /// </summary>
        private List<Group> GetGroupDNsFromDomain(bool usePrimaryController, string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<Group> userDNs = null;

            userDNs = new List<Group>();

            LdapConnection ldapConnection;
            if (usePrimaryController)
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port));
            else
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_secondaryDomainController, _secondaryPort));
                                
            ldapConnection.Bind(new NetworkCredential(adminUserInfo.UserId, adminUserInfo.Password));

            foreach (string userId in userIds)
            {
                var searchRequest = new SearchRequest(searchBase, "sAMAccountName=" + EscapeLdapFilterValue(userId), System.DirectoryServices.Protocols.SearchScope.Subtree);
                var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);
                if (searchResponse.Entries.Count > 0)
                {
                    var userEntry = searchResponse.Entries[0];
                    var userIdAttr = userEntry.Attributes["sAMAccountName"];
                    if (userIdAttr != null)
                    {
                        string foundUserId = userIdAttr.GetValues(typeof(string))[0].ToString();
                        var userDnAttr = userEntry.Attributes["distinguishedName"];
                        if (userDnAttr != null)
                            userDNs.Add(new Group(foundUserId, userDnAttr.GetValues(typeof(string))[0].ToString()));
                    }

                }
            }
            ldapConnection.Dispose();

            return userDNs;
        }

        /// <summary>
        /// Answers false only while all three hold: UseSecondary is set,
        /// EnableSwitchOverToSecondary is set, and the recorded switch time is under 60 seconds
        /// old. Example: a switch at t and a call at t+45 s gives 45 &lt; 60, so false. At t+65 s
        /// it is true again, and the primary is tried even though UseSecondary stays set. The check
        /// uses the local clock.
        /// </summary>
        private bool IsPrimaryDCAvailable()
        {
            if (UseSecondary && EnableSwitchOverToSecondary && _switchOverTime.HasValue)
            {
                if (System.DateTime.Now.Subtract(_switchOverTime.Value).TotalSeconds < 60)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Joins the value part of every comma-separated component with dots, whatever its
        /// attribute type: "OU=Staff,DC=corp,DC=local" gives "Staff.corp.local". The trailing dot
        /// left by the loop is removed at the end. An empty path gives "", since its single empty
        /// part adds only a dot.
        /// </summary>
        private static string ExtractDomainName(string path)
        {
            string domainString = "";
            var dcNames = path.Split(',');
            foreach (string s in dcNames)
            {
                var result = s.IndexOf('=');
                domainString += s.Substring(result + 1);
                domainString += ".";
            }

            domainString = domainString.Remove(domainString.Length - 1);
            return domainString;

        }

        /// <summary>
        /// Wraps GetLdapEntryFromDomain with the same controller choice and one-shot failover as
        /// the public methods. isGroup becomes true when the entry's objectCategory mentions
        /// "group" and is never cleared. Other LdapExceptions and all other exceptions are
        /// rethrown.
        /// </summary>
        private SearchResultEntry GetLDAPEntry(UserInfo userInformation, LdapConnection ldapConnection, ref bool isGroup, string newUserDn = "", string newUserName = "")
        {
            SearchResultEntry entry = null;
            bool primaryServerUp = true;

            try
            {
                if (IsPrimaryDCAvailable())
                {
                    entry = GetLdapEntryFromDomain(true, userInformation, ldapConnection, newUserDn, newUserName);
                }
                else
                {
                    if (SecondaryDCConfigured)
                    {
                        primaryServerUp = false;
                        entry = GetLdapEntryFromDomain(false, userInformation, ldapConnection, newUserDn, newUserName);
                    }
                }

                // objectCategory holds the DN of the entry's schema class, and its lowercased text
                // is tested for "group". The attribute is read from the entry as returned, so the
                // entry must include it.
                if (entry != null && entry.Attributes["objectcategory"][0].ToString().ToLower().Contains("group"))
                {
                    isGroup = true;
                }

                return entry;
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("LDAP server is unavailable") && SecondaryDCConfigured)
                {
                    string msg = primaryServerUp ? "Primary LDP server is down " : "Secondary LDP Server is down";
                    if (_logger != null) { _logger.Error(nameof(LDAPSecurityProvider), msg); }

                    UseSecondary = primaryServerUp;
                    _switchOverTime = DateTime.Now;
                    // Retries on the other controller and returns that entry directly.
                    return entry = GetLdapEntryFromDomain(!primaryServerUp, userInformation, ldapConnection, newUserDn, newUserName);
                }

                throw e;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a CachePrincipal whose roles are the lowercased CNs of the user's memberOf
        /// groups. For "CN=Cache Admins,OU=Groups,DC=corp,DC=local", Substring(3) drops "CN=", and
        /// the text up to the next comma, lowercased, gives "cache admins". Each DN must start with
        /// "CN=" and contain a comma. An entry without memberOf gives an empty collection.
        /// </summary>
        private void InitPrincipal(IIdentity identity, SearchResultEntry userEntry)
        {
            StringCollection userGroups = new StringCollection();

            if (userEntry.Attributes["memberOf"] != null)
            {
                var groups = userEntry.Attributes["memberOf"].GetValues(typeof(string))?.OfType<string>().ToArray();

                if (groups != null)
                {
                    for (int i = 0; i < groups.Length; ++i)
                    {
                        string group = groups[i].Substring(3);
                        group = group.Substring(0, group.IndexOf(',')).ToLower();
                        userGroups.Add(group);
                    }
                }
            }


            _principal = new CachePrincipal(identity, userGroups);
        }

        /// <summary>
        /// Ignores the connection it is given and builds a new one to the chosen controller,
        /// credentialed as userId@domain. The domain comes from UserDn or, when that is empty, from
        /// newUserDn. The finally disposes this new connection; the caller's stays open.
        /// </summary>
        private SearchResultEntry GetLdapEntryFromDomain(bool usePrimaryController, UserInfo userInformation, LdapConnection ldapConnection, string newUserDn = "", string newUserName = "")
        {
            String domain;
            SearchRequest searchRequest;
            SearchResponse searchResponse;


            if (usePrimaryController)
            {
                var dn = string.Empty;

                if (!string.IsNullOrEmpty(userInformation.UserDn))
                    dn = GetDomainfromDN(userInformation.UserDn);
                else
                    dn = GetDomainfromDN(newUserDn);

                domain = userInformation.UserId + "@" + dn;
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port), new NetworkCredential(domain, userInformation.Password), AuthType.Kerberos);
            }
            else
            {
                var dn = string.Empty;

                if (!string.IsNullOrEmpty(userInformation.UserDn))
                    dn = GetDomainfromDN(userInformation.UserDn);
                else
                    dn = GetDomainfromDN(newUserDn);

                domain = userInformation.UserId + "@" + dn;
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_secondaryDomainController, _secondaryPort), new NetworkCredential(domain, userInformation.Password), AuthType.Kerberos);

            }
            try
            {
                ldapConnection.SessionOptions.ProtocolVersion = 3;

                if (string.IsNullOrEmpty(userInformation.UserDn))
                {
                    var newDn = string.Empty;
                    newDn = GetDomainfromDN(newUserDn);

                    domain = userInformation.UserId + "@" + newDn;
                    // The explicit bind makes wrong credentials fail here with an LdapException
                    // before any search.
                    ldapConnection.Bind(new NetworkCredential(domain, userInformation.Password));
                }
                else
                {
                    var dn = string.Empty;
                    dn = GetDomainfromDN(userInformation.UserDn);

                    domain = userInformation.UserId + "@" + dn;
                    ldapConnection.Bind(new NetworkCredential(domain, userInformation.Password));
                }


                // With newUserDn, a base-scope search reads only the object at that DN and
                // succeeds only if its sAMAccountName equals newUserName. Without it, the user's
                // own entry is read at UserDn with an any-class filter, which confirms the
                // credentials can see it.
                if (!string.IsNullOrEmpty(newUserDn))
                {
                    SearchRequest newSearchRequest = new SearchRequest(newUserDn, "(sAMAccountName=" + EscapeLdapFilterValue(newUserName) + ")", System.DirectoryServices.Protocols.SearchScope.Base);
                    SearchResponse newSearchResponse = (SearchResponse)ldapConnection.SendRequest(newSearchRequest);
                    if (newSearchResponse.Entries.Count > 0)
                        { return newSearchResponse.Entries[0]; }
                    return null;
                }

                else
                {
                    searchRequest = new SearchRequest(userInformation.UserDn, "(objectClass=*)", System.DirectoryServices.Protocols.SearchScope.Base);
                    searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);
                    if (searchResponse.Entries.Count > 0)
                        { return searchResponse.Entries[0]; }

                    return null;
                }
            }
            finally
            {
                ldapConnection.Dispose();
            }
            
        }

        /// <summary>
        /// Lists user accounts in pages of 1000. The filter drops accounts whose sAMAccountName
        /// ends in "$"; in Active Directory, computer accounts also have objectClass user and carry
        /// such names. Entries missing either attribute are skipped.
        /// </summary>
        private List<User> GetAllUsersFromDomain(bool usePrimaryController, UserInfo adminUserInformation, string searchBase)
        {
            List<User> userDNs = null;

            using (LdapConnection ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(usePrimaryController ? _domainController : _secondaryDomainController, usePrimaryController ? _port : _secondaryPort)))
            {
                userDNs = new List<User>();
                ldapConnection.AuthType = AuthType.Kerberos;
                ldapConnection.SessionOptions.ProtocolVersion = 3;

                String domain = GetDomainfromDN(searchBase);
                domain = adminUserInformation.UserId + "@" + domain;
                ldapConnection.Bind(new NetworkCredential(domain, adminUserInformation.Password));

                byte[] cookie = null;
                int pageSize = 1000;
                do
                {
                    var searchRequest = new SearchRequest(searchBase, "(&(objectClass=user)(!(sAMAccountName=*$)))", System.DirectoryServices.Protocols.SearchScope.Subtree);
                    searchRequest.Controls.Clear();
                    PageResultRequestControl pageControl = new PageResultRequestControl();
                    pageControl.PageSize = pageSize;
                    pageControl.Cookie = cookie;
                    searchRequest.Controls.Add(pageControl);

                    var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);

                    foreach (SearchResultEntry searchEntry in searchResponse.Entries)
                    {
                        string userId = null, userDn = null;

                        if (searchEntry.Attributes.Contains("sAMAccountName"))
                            userId = searchEntry.Attributes["sAMAccountName"][0].ToString();
                        if (searchEntry.Attributes.Contains("distinguishedName"))
                            userDn = searchEntry.Attributes["distinguishedName"][0].ToString();

                        if (userId != null && userDn != null)
                            userDNs.Add(new User(userId, userDn));
                    }

                    PageResultResponseControl pageResponse = (PageResultResponseControl)searchResponse.Controls[0];
                    cookie = pageResponse.Cookie;

                } while (cookie != null && cookie.Length != 0);

            }

            return userDNs;
        }

        /// <summary>
        /// Lists accounts with objectClass msDS-GroupManagedServiceAccount, paging in the same way
        /// as GetAllUsersFromDomain.
        /// </summary>
        private List<GmsaUser> GetAllGmsaUsersFromDomain(bool usePrimaryController, UserInfo adminUserInformation, string searchBase)
        {
            List<GmsaUser> userDNs = null;

            // A null or empty search base is logged as an error and returns an empty list without
            // contacting a controller.
            if (string.IsNullOrEmpty(searchBase))
            {
                if (_logger != null)
                {
                    _logger.Error($"{nameof(LDAPSecurityProvider)}.{nameof(GetAllGmsaUsersFromDomain)}", $"Failed to authenticate. Search base is empty.");
                }

                return new List<GmsaUser>();
            }

            using (LdapConnection ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(usePrimaryController ? _domainController : _secondaryDomainController, usePrimaryController ? _port : _secondaryPort)))
            {
                userDNs = new List<GmsaUser>();
                ldapConnection.AuthType = AuthType.Kerberos;
                ldapConnection.SessionOptions.ProtocolVersion = 3;

                String domain = GetDomainfromDN(searchBase);
                domain = adminUserInformation.UserId + "@" + domain;
                ldapConnection.Bind(new NetworkCredential(domain, adminUserInformation.Password));

                byte[] cookie = null;
                int pageSize = 1000;
                do
                {

                    var searchRequest = new SearchRequest(searchBase, "(objectClass=msDS-GroupManagedServiceAccount)", System.DirectoryServices.Protocols.SearchScope.Subtree);
                    searchRequest.Controls.Clear();
                    PageResultRequestControl pageControl = new PageResultRequestControl();
                    pageControl.PageSize = pageSize;
                    pageControl.Cookie = cookie;
                    searchRequest.Controls.Add(pageControl);

                    var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);

                    foreach (SearchResultEntry searchEntry in searchResponse.Entries)
                    {
                        string userId = null, userDn = null;

                        if (searchEntry.Attributes.Contains("sAMAccountName"))
                            userId = searchEntry.Attributes["sAMAccountName"][0].ToString();
                        if (searchEntry.Attributes.Contains("distinguishedName"))
                            userDn = searchEntry.Attributes["distinguishedName"][0].ToString();

                        if (userId != null && userDn != null)
                            userDNs.Add(new GmsaUser(userId, userDn));
                    }

                    PageResultResponseControl pageResponse = (PageResultResponseControl)searchResponse.Controls[0];
                    cookie = pageResponse.Cookie;

                } while (cookie != null && cookie.Length != 0);

            }

            return userDNs;
        }

        /// <summary>
        /// Binds once as admin@domain with Kerberos, then runs one subtree search per name.
        /// Unmatched names are skipped, order follows userIds, and only the first entry per name is
        /// used. The filter matches any object class.
        /// </summary>
        private List<User> GetUserDNsFromDomain(bool usePrimaryController, string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<User> userDNs = null;

            userDNs = new List<User>();

            LdapConnection ldapConnection;
            if (usePrimaryController)
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port));
            else
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_secondaryDomainController, _secondaryPort));

            ldapConnection.AuthType = AuthType.Kerberos;
            ldapConnection.SessionOptions.ProtocolVersion = 3;

            String domain = GetDomainfromDN(searchBase);
            domain = adminUserInfo.UserId + "@" + domain;
            ldapConnection.Bind(new NetworkCredential(domain, adminUserInfo.Password));

            foreach (string userId in userIds)
            {
                var searchRequest = new SearchRequest(searchBase, "sAMAccountName=" + EscapeLdapFilterValue(userId), System.DirectoryServices.Protocols.SearchScope.Subtree);
                var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);
                if (searchResponse.Entries.Count > 0)
                {
                    var userEntry = searchResponse.Entries[0];
                    var userIdAttr = userEntry.Attributes["sAMAccountName"];
                    if (userIdAttr != null)
                    {
                        string foundUserId = userIdAttr.GetValues(typeof(string))[0].ToString();
                        var userDnAttr = userEntry.Attributes["distinguishedName"];
                        if (userDnAttr != null)
                            userDNs.Add(new User(foundUserId, userDnAttr.GetValues(typeof(string))[0].ToString()));
                    }

                }
            }
            ldapConnection.Dispose();

            return userDNs;
        }

        /// <summary>
        /// Same flow as GetUserDNsFromDomain, but builds GmsaUser objects. Nothing checks that a
        /// match really is a gMSA account.
        /// </summary>
        private List<GmsaUser> GetGmsaUserDNsFromDomain(bool usePrimaryController, string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<GmsaUser> userDNs = null;

            userDNs = new List<GmsaUser>();

            LdapConnection ldapConnection;
            if (usePrimaryController)
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port));
            else
                ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_secondaryDomainController, _secondaryPort));

            ldapConnection.AuthType = AuthType.Kerberos;
            ldapConnection.SessionOptions.ProtocolVersion = 3;

            String domain = GetDomainfromDN(searchBase);
            domain = adminUserInfo.UserId + "@" + domain;
            ldapConnection.Bind(new NetworkCredential(domain, adminUserInfo.Password));

            foreach (string userId in userIds)
            {
                var searchRequest = new SearchRequest(searchBase, "sAMAccountName=" + EscapeLdapFilterValue(userId), System.DirectoryServices.Protocols.SearchScope.Subtree);
                var searchResponse = (SearchResponse)ldapConnection.SendRequest(searchRequest);
                if (searchResponse.Entries.Count > 0)
                {
                    var userEntry = searchResponse.Entries[0];
                    var userIdAttr = userEntry.Attributes["sAMAccountName"];
                    if (userIdAttr != null)
                    {
                        string foundUserId = userIdAttr.GetValues(typeof(string))[0].ToString();
                        var userDnAttr = userEntry.Attributes["distinguishedName"];
                        if (userDnAttr != null)
                            userDNs.Add(new GmsaUser(foundUserId, userDnAttr.GetValues(typeof(string))[0].ToString()));
                    }

                }
            }
            ldapConnection.Dispose();

            return userDNs;
        }

        /// <summary>
        /// Binds with the user's DN as the name, not a UPN. Any exception is turned into false,
        /// except an unavailable primary with a secondary configured, which is rethrown for failover.
        /// </summary>
        private bool VerifyConnectionToDomain(bool usePrimaryController, UserInfo userInformation)
        {
            LdapConnection ldapConnection;
            bool isConnected = false;

            try
            {
                using (LdapConnection entry = new LdapConnection(""))
                {
                    // The connection is built with the plain UserId, but the Bind below replaces
                    // that with the DN as the bind name.
                    if (usePrimaryController)
                        ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_domainController, _port), new NetworkCredential(userInformation.UserId, userInformation.Password), AuthType.Kerberos);
                    else
                        ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(_secondaryDomainController, _secondaryPort), new NetworkCredential(userInformation.UserId, userInformation.Password), AuthType.Kerberos);

                    try
                    {
                        ldapConnection.Bind(new NetworkCredential(userInformation.UserDn, userInformation.Password));
                    }
                    finally
                    {
                        ldapConnection.Dispose();
                    }
                    // Set only when Bind returned without an exception. The finally above has
                    // already disposed the connection either way.
                    isConnected = true;
                }


                return isConnected;
            }
            catch (LdapException ex) when (usePrimaryController && SecondaryDCConfigured && ex.Message.Contains("LDAP server is unavailable"))
            {
                // Rethrown so the caller's LdapException handler can fail over. With no secondary,
                // or when the secondary itself fails, the exception falls to the general catch
                // below and becomes false.
                throw;
            }
            catch (Exception ex)
            {
                return false;
            }

        }

        /// <summary>
        /// Makes an anonymous LDAP v3 bind with a 5-second timeout to test that the controller
        /// answers at all. No credentials are checked, and any exception means "down", except an
        /// unavailable primary with a secondary configured, which is rethrown for failover.
        /// </summary>
        private bool VerifyDomainControllerStatus(bool usePrimaryController)
        {
            try
            {
                string server = usePrimaryController ? _domainController : _secondaryDomainController;
                int port = usePrimaryController ? _port : _secondaryPort;

                using (LdapConnection ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(server, port)))
                {
                    // Bounds the wait for the bind, so an unreachable controller reports false
                    // after about five seconds instead of blocking longer.
                    ldapConnection.Timeout = TimeSpan.FromSeconds(5);
                    ldapConnection.SessionOptions.SecureSocketLayer = false;
                    ldapConnection.SessionOptions.VerifyServerCertificate = null;
                    ldapConnection.SessionOptions.ProtocolVersion = 3;

                    ldapConnection.Bind();

                    return true;
                }


            }
            catch (LdapException ex) when (usePrimaryController && SecondaryDCConfigured && ex.Message.Contains("LDAP server is unavailable"))
            {
                throw;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the values of the DC= parts with dots: "CN=alice,OU=Staff,DC=corp,DC=local" gives
        /// "corp.local". The "dc" test ignores case. A DN with no DC part gives "", so bind names
        /// built from it end in "@".
        /// </summary>
        private static string GetDomainfromDN(string dn)
        {
            string[] parts = dn.Split(',');
            StringBuilder domainBuilder = new StringBuilder();

            foreach (var part in parts)
            {
                var subparts = part.Split('=');
                if (subparts[0].ToLower().Equals("dc"))
                {
                    if (domainBuilder.Length > 0)
                    {
                        domainBuilder.Append(".");
                    }
                    domainBuilder.Append(subparts[1]);
                }
            }

            return domainBuilder.ToString();
        }

        /// <summary>
        /// Escapes each character that has meaning inside an LDAP search filter as a backslash plus
        /// two hex digits, as RFC 4515 describes. A '*' in a name is then matched literally rather
        /// than as a wildcard. "a*(b)" becomes "a\2a\28b\29". Null and empty input are returned
        /// unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder();

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }

            return escaped.ToString();
        }
        #endregion
    }

}
