/*
 * Authenticates users and looks up users, groups and group-managed service accounts in an LDAP or
 * Active Directory server through LdapForNet, with failover between a primary and an optional
 * secondary controller. Initialize stores both endpoints. Most public methods then ask
 * IsPrimaryDCAvailable which controller to use and call a private helper that opens its own
 * LdapConnection, does a simple bind as name@domain built from DC components, and searches. On an
 * LdapException that reports a connect failure, with a secondary configured, the public method
 * sets UseSecondary, stamps _switchOverTime and retries once on the other controller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Security.Principal;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using LdapForNet;
using static LdapForNet.Native.Native;
namespace Alachisoft.NCache.Security
{
    /// <summary>
    /// Implements ISecurityProvider and keeps no connection between calls. It holds only the
    /// controller endpoints, the logger, the failover flags and the last principal built.
    /// </summary>
    public class LDAPSecurityProviderUnix : ISecurityProvider 
    {
 
        /// <summary>
        /// Last principal built by InitPrincipal. Each GetCacheIdentityOfUser call that gets that
        /// far replaces it, and the Principal property can read or overwrite it.
        /// </summary>
        IPrincipal _principal;
        /// <summary>
        /// Set only by Initialize. Every helper that uses the primary connects to this host.
        /// </summary>
        string _domainController;
        int _port;
        /// <summary>
        /// Defaults to 389 through Initialize's optional parameter. Only port 636 makes
        /// MakeLdapConnectionBasedonPort use LDAPS.
        /// </summary>
        int _secondaryPort;
        string _secondaryDomainController;
        /// <summary>
        /// Starts as null, so IsPrimaryDCAvailable ignores the 60-second window until a failover
        /// stamps it with DateTime.Now.
        /// </summary>
        DateTime? _switchOverTime = new DateTime? ();
        /// <summary>
        /// Null until Initialize, and Initialize may also be given null. Several paths then write
        /// to AppUtil.LogEvent instead.
        /// </summary>
        Alachisoft.NCache.Common.Logger.ILogger _logger = null;

        public LDAPSecurityProviderUnix()
        {

        }

        public string DomainController
        {
            get { return _domainController; }
        }

        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// True once Initialize has stored a non-null primary controller. An empty string also
        /// counts as initialized.
        /// </summary>
        public bool IsInitialized => DomainController != null;

        public string SecondaryDomainController
        {
            get { return _secondaryDomainController; }
        }

        public int SecondaryPort
        {
            get { return _secondaryPort; }
        }

        public IPrincipal Principal
        {
            get
            {
                return _principal;
            }
            set
            {
                _principal = value;
            }
        }

        
        /// <summary>
        /// The failover paths set this to true after the primary failed and to false after the
        /// secondary failed. IsPrimaryDCAvailable reads it only together with
        /// EnableSwitchOverToSecondary and _switchOverTime.
        /// </summary>
        public bool UseSecondary
        {
            get; set;
        }

        /// <summary>
        /// If set to true, will only use secondaryDomainController when primary is not verifiable 
        /// for 60 seconds
        /// </summary>
        public bool EnableSwitchOverToSecondary
        {
            // When this is false, IsPrimaryDCAvailable always returns true. Each call then starts
            // on the primary and moves to the secondary only inside its own catch.
            get; set;
        }

        /// <summary>
        /// Validates if secondary DC is configured
        /// </summary>
        public bool SecondaryDCConfigured
        {
            get
            {
                // Only null and empty are rejected, so a whitespace-only name counts as
                // configured.
                if (string.IsNullOrEmpty(_secondaryDomainController))
                    return false;

                return true;
            }
        }

        #region ---------------------- Initialize ----------------------



        /// <summary>
        /// Initializes the provider with the domain controllers to use
        /// </summary>
        /// <param name="logger">ILogger instance to log messages</param>
        /// <param name="domainController">hostname or ip address of the primary domain controller</param>
        /// <param name="port">port of the Active Directory or LDAP Directory Service</param>
        /// <param name="secondaryDomainController">hostname or ip address of the secondary domain controller</param>
        /// <param name="secondaryPort">port of the Active Directory or LDAP Directory Service</param>
        public void Initialize(Alachisoft.NCache.Common.Logger.ILogger logger, string domainController, int port, string secondaryDomainController = null, int secondaryPort = 389)
        {
            // Only stores the values, with no validation or connection attempt. A second call
            // replaces them and leaves UseSecondary and _switchOverTime untouched.
            _domainController = domainController;
            _port = port;
            _secondaryDomainController = secondaryDomainController;
            _secondaryPort = secondaryPort;
            _logger = logger;
        }

        #endregion

        #region ---------------------- Public Methods --------------------

        /// <summary>
        /// Resolves the user's entry with failover, wraps it in a CacheIdentity and fills
        /// _principal with roles taken from memberOf. failureReason is always left empty. Failure
        /// shows only as a null return, with the exception written to the event log.
        /// </summary>
        public IIdentity GetCacheIdentityOfUser(UserInfo adminUserInformation, out string failureReason)
        {
            IIdentity result = null;
            failureReason = String.Empty;

            bool _isGroup = false;

            try
            {
                // The connection is created here, but it is connected and bound inside
                // GetLdapEntryFromDomain. The using block disposes it even when that throws.
                using (LdapConnection ldapConnection = new LdapConnection())
                {
                    LdapEntry userEntry = GetLDAPEntry(adminUserInformation, ldapConnection, ref _isGroup);
                    // A null entry from GetLDAPEntry still reaches this line and InitPrincipal.
                    // Any exception that follows lands in the catch and yields null.
                    result = new CacheIdentity(userEntry);
                    
                    // Overwrites the provider-wide _principal, so Principal returns whatever the
                    // latest call built.
                    InitPrincipal(result, userEntry);

                    ldapConnection.Dispose();
                }
            }
            catch (Exception e)
            {
                // Only the event log is used here, even when a logger was supplied.
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// userInformation is not used. The name comes from searchBase alone, so
        /// "DC=corp,DC=example,DC=com" gives "corp.example.com".
        /// </summary>
        public string GetDomainName(UserInfo userInformation, string searchBase)
        {
            return ExtractDomainName(searchBase);
        }

        public DirectoryAccountSearchResult SearchDirectoryAccounts(UserInfo credentials, string searchBase, string term, bool includeGmsa, System.Threading.CancellationToken cancellationToken)
        {
            // Delegates entirely to DirectoryAccountQuery, passing both controller endpoints, the
            // cancellation token and a factory that builds a UnixDirectorySearchConnection from
            // host, port, user and password. None of this class's failover state is read or
            // changed.
            return DirectoryAccountQuery.Execute(credentials, searchBase, term, includeGmsa, _domainController, _port, _secondaryDomainController, _secondaryPort,
                (host, port, user, password) => new UnixDirectorySearchConnection(host, port, user, password), cancellationToken);
        }

        /// <summary>
        /// Succeeds when the user can bind and their own entry is found. A missing entry returns
        /// false with "AuthorizationFailed". Any exception, including an empty password or a failed
        /// bind, is logged and rethrown after failureReason gets the message and stack trace.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, out string failureReason)
        {
            bool isGroup = false;
            try
            {
                using (LdapConnection ldapConnection = new LdapConnection())
                {
                    LdapEntry userEntry = GetLDAPEntry(userInformation, ldapConnection, ref isGroup);
                    ldapConnection.Dispose();
                    
                    if (userEntry == null)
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
                failureReason = "AuthenticationFailed " + e.Message + " " + e.StackTrace;

                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider", string.Format("Failed to authenticate '{0}'(UserDN:{1}). {2}", userInformation.UserId, userInformation.UserDn, e));
                }
                else
                {
                    AppUtil.LogEvent(string.Format("Failed to authenticate '{0}'(UserDN:{1}). {2}", userInformation.UserId, userInformation.UserDn, e), System.Diagnostics.EventLogEntryType.Error);
                }
                // Rethrown with its original type and stack, so callers can still tell an
                // LdapException from a bind apart from other errors.
                throw;
            }
        }

        /// <summary>
        /// Binds as the caller, then looks up newUserName by sAMAccountName under newUserDn; true
        /// means an entry matched. isGroup is set to true when the found entry's objectCategory
        /// names a group; otherwise it keeps the value passed in.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, string newUserDn, string newUserName, ref bool isGroup)
        {
            try
            {
                using (LdapConnection ldapConnection = new LdapConnection())
                {
                    LdapEntry userEntry = GetLDAPEntry(userInformation, ldapConnection, ref isGroup, newUserDn, newUserName);
                    ldapConnection.Dispose();

                    if (userEntry == null)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                // The error goes to the logger, when present, and to the event log before the
                // rethrow.
                _logger?.Error("LDAPSecurityProvider", e.ToString());
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Checks that newUserDn is a gMSA account named newUserName. newUserDn is the search base
        /// and must also equal the account's own DN, so a match needs the account to sit at the
        /// base of its own subtree search. Any exception, including a failed bind, yields false
        /// after logging.
        /// </summary>
        public bool VerifyGmsaUser(UserInfo userInformation, string newUserDn, string newUserName)
        {
            try
            {
                List<GmsaUser> domainGmsaUsers = GetAllDomainGmsaUsers(userInformation, newUserDn);
                // A null list, which comes back when neither controller branch ran, counts as no
                // match.
                if(domainGmsaUsers!=null)
                {
                    foreach (var gmsaUser in domainGmsaUsers)
                    {
                        // Both comparisons ignore case under the invariant culture, so "SVC$"
                        // matches "svc$".
                        if (gmsaUser.Id.Equals(newUserName, StringComparison.InvariantCultureIgnoreCase) &&
                            gmsaUser.DN.Equals(newUserDn, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                    
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.Error("GMSASecurityProvider", string.Format("Failed to retrieve GMSA users for '{0}'(UserDN:{1}). {2}", userInformation.UserId, userInformation.UserDn, e));
                }
                else
                {
                    AppUtil.LogEvent("Failed to retrieve GMSA users for '" + userInformation.UserId + "'(UserDN:" + userInformation.UserDn + "). " + e.Message, System.Diagnostics.EventLogEntryType.Error);
                }
                return false;
            }
            return false;

        }

        /// <summary>
        /// Lists every gMSA under searchBase, using the same controller choice and single retry as
        /// the other lookups. Result stays null when neither controller branch runs.
        /// </summary>
        public List<GmsaUser> GetAllDomainGmsaUsers(UserInfo adminUserInformation, string searchBase)
        {
            List<GmsaUser> result = null;

            bool tryPrimary = true;


            try
            {
                // IsPrimaryDCAvailable sends no request to the server. It returns false only
                // inside a recent failover window.
                if (IsPrimaryDCAvailable())
                {
                    result = GetAllGmsaUsersFromDomain(true, adminUserInformation, searchBase);

                }
                else if (this.SecondaryDCConfigured)
                {
                    // Remembered so that the catch retries on the other controller, the primary.
                    tryPrimary = false;
                    result = GetAllGmsaUsersFromDomain(false, adminUserInformation, searchBase);
                }
            }
            catch (LdapException e)
            {
                // Fails over only when the message contains "LDAP server is unavailable"; the
                // other lookups test for "Connect Error". Any other LdapException is rethrown.
                if (e.Message.Contains("LDAP server is unavailable") && this.SecondaryDCConfigured)
                {
                    string probeDomainController = tryPrimary ? "Primary LDAP server is down" : "Secondary LDAP Server is down";
                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.GetAllDomainUsers", probeDomainController);
                    }

                    // True when the primary just failed, so the next calls prefer the secondary.
                    // False when the secondary failed, which sends them back to the primary.
                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    // An exception from this retry is not caught by the sibling catch below and
                    // leaves the method as it is.
                    result = GetAllGmsaUsersFromDomain(!tryPrimary, adminUserInformation, searchBase);
                }
                else
                {
                    // Rethrown from inside the LdapException catch, so the generic catch below
                    // does not see it. Because it is written as throw e, the stack trace is reset
                    // to this line.
                    throw e;
                }
                
                // Reached only after a successful retry, which is when the original failure gets
                // logged.
                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider", e.ToString());
                }
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider", e.ToString());
                }
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                throw e;
            }
            return result;
        }

        /// <summary>
        /// When searchBase is empty, returns an empty list rather than null and never connects.
        /// Otherwise it binds as the admin and collects gMSA accounts. The finally block disposes
        /// the connection, so a failed connect or bind still releases it before the exception
        /// propagates.
        /// </summary>
        private List<GmsaUser> GetAllGmsaUsersFromDomain(bool usePrimaryController, UserInfo adminUserInformation, string searchBase)
        {
            List<GmsaUser> result = null;
            if (string.IsNullOrEmpty(searchBase))
            {
                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider.GetAllGmsaUsersFromDomain", "Failed to authenticate. Search base is empty.");
                }
                return new List<GmsaUser>();
            }
            LdapConnection ldapConnection = new LdapConnection();
            try
            {
                result = new List<GmsaUser>();
                MakeLdapConnectionBasedonPort(ldapConnection, usePrimaryController ? _domainController : _secondaryDomainController, usePrimaryController ? _port : _secondaryPort);
                if (string.IsNullOrEmpty(adminUserInformation.UserDn))
                {
                    string domainName = GetDomainfromDN(searchBase);
                    string adminUserName = adminUserInformation.UserId + "@" + domainName;
                    ldapConnection.Bind("SIMPLE", adminUserName, adminUserInformation.Password);
                }
                else
                {
                    string domainName = GetDomainfromDN(adminUserInformation.UserDn);
                    string adminUserName = adminUserInformation.UserId + "@" + domainName;
                    ldapConnection.Bind("SIMPLE", adminUserName, adminUserInformation.Password);
                }

                // Perform the search for gmsa users only
              var searchResultUsers = ldapConnection.Search(searchBase, "(objectClass=msDS-GroupManagedServiceAccount)", new[] { "sAMAccountName", "distinguishedName" }, LdapSearchScope.LDAP_SCOPE_SUBTREE);
               

                // Entries missing either attribute are skipped. For a multi-valued attribute only
                // the first value is kept.
                foreach (var entries in searchResultUsers)
                {
                    string sAMAccountName = null;
                    string distinguishedName = null;
                    
                    if (entries.DirectoryAttributes.Contains("sAMAccountName"))
                    {
                        sAMAccountName = entries.DirectoryAttributes["sAMAccountName"].GetValues<string>().FirstOrDefault();
                    }
                    if (entries.DirectoryAttributes.Contains("distinguishedName"))
                    {
                        distinguishedName = entries.DirectoryAttributes["distinguishedName"].GetValues<string>().FirstOrDefault();
                    }

                    if (sAMAccountName != null && distinguishedName != null)
                    {
                        result.Add(new GmsaUser(sAMAccountName, distinguishedName));
                    }
                }
            }
            finally
            {

                ldapConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Same failover shape as GetAllDomainGmsaUsers, but keyed on "Connect Error". Here every
        /// exception that is not retried is logged and rethrown.
        /// </summary>
        public List<User> GetAllDomainUsers(UserInfo adminUserInformation, string searchBase)
        {
            List<User> result = null;

            bool tryPrimary = true;


            try
            {
                if (IsPrimaryDCAvailable())
                {
                    result = GetAllUsersFromDomain(true, adminUserInformation, searchBase);

                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    result = GetAllUsersFromDomain(false, adminUserInformation, searchBase);
                }
            }
            catch (LdapException e)
            {
                // Only a message containing "Connect Error" triggers the retry. Bind or search
                // errors are rethrown from this catch.
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    string probeDomainController = tryPrimary ? "Primary LDP server is down " : "Secondary LDP Server is down";
                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.GetAllDomainUsers", probeDomainController);
                    }

                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    result = GetAllUsersFromDomain(!tryPrimary, adminUserInformation, searchBase);
                }
                else
                {
                    throw e;
                }

                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider", e.ToString());
                }
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.Error("LDAPSecurityProvider", e.ToString());
                }
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                result = null;
                throw e;
            }
            return result;
        }

        public List<GmsaUser> GetGmsaUserDNs(string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            // Keeps only accounts whose Id matches a requested id, using ordinal ignore-case
            // comparison; a null list gives null. Order follows the directory results, and ids
            // with no account are simply absent.
            return GetAllDomainGmsaUsers(adminUserInfo, searchBase)?.Where(user => userIds.Any(id => id.Equals(user.Id, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// Unlike GetAllDomainUsers, exceptions other than LdapException end as a null result
        /// written to the event log. A non-connect LdapException is still rethrown, because the
        /// sibling catch does not cover code inside the catch block.
        /// </summary>
        public List<User> GetUserDNs(string [] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<User> result = null;

            bool tryPrimary = true;
            

            try
            {
                if (IsPrimaryDCAvailable())
                {
                    result = GetUserDNsFromDomain(true, userIds,adminUserInfo, searchBase);

                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    result = GetUserDNsFromDomain(false, userIds,adminUserInfo, searchBase);
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    string probeDomainController = tryPrimary ? "Primary LDP server is down " : "Secondary LDP Server is down";
                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.GetUserDNs", probeDomainController);
                    }

                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    result = GetUserDNsFromDomain(!tryPrimary, userIds,adminUserInfo, searchBase);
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
                result = null;
            }
            return result;
        }

        /// <summary>
        /// The helper only calls Connect, so userInformation is never used and no bind or search
        /// takes place. Any exception that is not an LdapException returns false.
        /// </summary>
        public bool VerifyConnection(UserInfo userInformation)
        {
            bool result = true;

            bool tryPrimary = true;

            try
            {
                if (IsPrimaryDCAvailable())
                {
                    return result = VerifyConnectionToDomain(true,userInformation);

                }
                if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    return result = VerifyConnectionToDomain(false,userInformation);
                }
            }
            catch (LdapException e)
            {
               
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    string probeDomainController = tryPrimary ? "Primary LDP server is down " : "Secondary LDP Server is down";
                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider.VerifyConnection", probeDomainController);
                    }

                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    result = VerifyConnectionToDomain(!tryPrimary, userInformation);
                }
                else
                {
                    if (_logger != null)
                    {
                        _logger.Error("LDAPSecurityProvider", e.ToString());
                    }
                }
                tryPrimary = false;
                return result;
            }
            catch
            {
                tryPrimary = false;
                result = false;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Binds as the user and returns the first configured group reached through memberOf, or
        /// null. failureReason is passed by reference into VerifyUserGroup, so a failed bind leaves
        /// "AuthenticationFailed" plus the message in it. A non-connect LdapException is then
        /// swallowed and null returned; other exceptions are rethrown.
        /// </summary>
        public Group AuthorizeUserUsingGroups(string userName, string pass, Group[] groups, out string failureReason)
        {
            failureReason = null;
            
            Group result = null;

            bool tryPrimary = true;


            try
            {
                if (IsPrimaryDCAvailable())
                {
                    result = VerifyUserGroup(true, userName, groups, pass, out failureReason);

                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    result = VerifyUserGroup(false, userName, groups,pass, out failureReason);

                }
            }
            catch (LdapException e)
            {
               
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    result = VerifyUserGroup(!tryPrimary, userName, groups, pass, out failureReason);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// This walks memberOf recursively. A direct match against any configured group DN wins
        /// first, and only then are the user's groups searched as accounts in turn, depth-first.
        /// The configured group returned is the first one reached, not necessarily the outermost.
        /// Groups already visited are skipped, so a membership loop in group nesting ends.
        /// </summary>
        public Group FindLastParentGroup(LdapConnection ldapConnection, string searchBase, string userName,out string failureReason, Group[] groups)
        {
            // The visited set ignores case, so DNs that differ only in case count as one group.
            return FindLastParentGroup(ldapConnection, searchBase, userName, out failureReason, groups, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks up userName by sAMAccountName under searchBase. The attribute list is null, which
        /// in LDAP requests all user attributes.
        /// </summary>
        private Group FindLastParentGroup(LdapConnection ldapConnection, string searchBase, string userName, out string failureReason, Group[] groups, HashSet<string> visited)
        {
            failureReason = string.Empty;
            // The name is escaped before it goes into the filter, so characters such as '*' or ')'
            // are matched literally instead of widening or breaking the filter.
            var searchResultUsers = ldapConnection.Search(searchBase, "(sAMAccountName=" + EscapeLdapFilterValue(userName) + ")",null, LdapSearchScope.LDAP_SCOPE_SUBTREE);
           //see for all enties for the user
            foreach (LdapEntry entry in searchResultUsers)
                {
                    // get all the groups of that user
                    if (entry.Attributes.TryGetValue("memberOf", out var userGroups))
                    {
                        var allUserGroups = userGroups.ToArray();

                    // Configured groups are checked in array order, so when a user belongs
                    // directly to several of them, the earliest in groups wins.
                    foreach (Group configGroup in groups)
                    {// see if the user is already belongs to the group
                        if (allUserGroups.Any(userGroup => userGroup.Equals(configGroup.DN, System.StringComparison.OrdinalIgnoreCase)))
                        {
                            failureReason = null;
                            return configGroup;
                        }
                    }

                    foreach (var userGroup in allUserGroups)
                    {
                        // Add returns false for a DN already seen anywhere in this walk, not only
                        // on the current path, so each group is expanded at most once.
                        if (!visited.Add(userGroup))
                            continue;
                        // Takes the text between the first "CN=" and the first comma, so
                        // "CN=Devs,OU=Groups,DC=corp,DC=com" gives "Devs". That CN is then
                        // searched as a sAMAccountName, so a nested group is followed only when
                        // the two agree.
                        var groupName = userGroup.Substring(userGroup.IndexOf("CN=") + 3, userGroup.IndexOf(",") - userGroup.IndexOf("CN=") - 3);
                        // The recursive call also writes failureReason. If nothing matches
                        // anywhere, it is set to "AuthorizationFailed" at the end.
                        Group result = FindLastParentGroup(ldapConnection, searchBase, groupName, out failureReason, groups, visited);
                        if (result != null)
                            return result;
                    }
                }
                }
            failureReason = "AuthorizationFailed";
                return null;
        }
        

        /// <summary>
        /// Returns the DN of the first entry whose sAMAccountName equals userName, or an empty
        /// string when none matches. A non-connect LdapException is swallowed and also yields an
        /// empty string; other exceptions are rethrown.
        /// </summary>
        public string GetDNOfUser(string adminUserId, string adminPass, string userName, string searchBase)
        {
            string result = String.Empty;

            bool tryPrimary = true;

            try
            {
                if (IsPrimaryDCAvailable())
                {
                    result = GetDNfromDomain(true, adminUserId, adminPass, userName, searchBase);

                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    result = GetDNfromDomain(false, adminUserId, adminPass, userName, searchBase);

                }
            }
            catch (LdapException e)
            {
               
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    result = GetDNfromDomain(!tryPrimary, adminUserId, adminPass, userName, searchBase);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// A non-connect LdapException propagates, because it is rethrown from the catch block. Any
        /// other exception becomes a null result written to the event log.
        /// </summary>
        public List<Group> GetAllDomainGroups(UserInfo adminUserInformation, string searchBase)
        {
            List<Group> result = null;
            bool tryPrimary = true;
            try
            {
                if (IsPrimaryDCAvailable())
                {
                    result = GetAllGroupsFromDomain(true, adminUserInformation, searchBase);

                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    result = GetAllGroupsFromDomain(false, adminUserInformation, searchBase);
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    result = GetAllGroupsFromDomain(!tryPrimary, adminUserInformation, searchBase);
                }
                else
                {
                    throw e;
                }
            }
            catch (Exception e)
            {
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Turns ids into Group objects by sAMAccountName. The filter does not restrict
        /// objectClass, so any account with a listed id is returned as a Group.
        /// </summary>
        public List<Group> GetGroupDNs(string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<Group> result = null;

            bool tryPrimary = true;
            

            try
            {
                if (IsPrimaryDCAvailable())
                {
                    result = GetGroupDNsFromDomain(true, userIds,adminUserInfo, searchBase);

                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    result = GetGroupDNsFromDomain(false, userIds,adminUserInfo, searchBase);
                }
            }
            catch (LdapException e)
            {
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    result = GetGroupDNsFromDomain(!tryPrimary, userIds,adminUserInfo, searchBase);
                }
                else
                {
                    throw e;
                }
            }
            catch (Exception e)
            {
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                result = null;
            }
            return result;
        }


        /// <summary>
        /// Verifies the connectivity of the security server by trying to connect
        /// to it. No other function of the ACL server should be used if this 
        /// function fails.
        /// </summary>
        /// <returns>Flag indicating success</returns>
        public bool VerifyDomain()
        {
            // Probes with an anonymous bind and a root read, not with Connect alone. After an
            // LdapException on the primary it tries the secondary without checking
            // SecondaryDCConfigured. An exception from that attempt is not caught here and leaves
            // the method.
            bool tryPrimary = true;

            try
            {
                if (IsPrimaryDCAvailable())
                {
                    // This private bool overload connects and probes, unlike the public UserInfo
                    // overload, which only connects.
                    this.VerifyConnection(true);
                    return true;
                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    this.VerifyConnection(false);
                    return true;
                }
                else
                {
                    _logger.Error("LDAPSecurityProvider", "No valid DC available");
                    return false;
                }
            }
            catch (LdapException e)
            {
                if (tryPrimary)
                {
                    this.VerifyConnection(false);
                    return true;
                }
                else
                {
                    _logger.Error("LDAPSecurityProvider", "DC Verification failed: " + e.Message);
                    return false;
                }
            }
        }

        #endregion

        #region --------------------- Legacy Code -------------------

        /// <summary>
        /// Connects to one controller and probes it. The using block disposes the connection
        /// whether or not the probe throws.
        /// </summary>
        private void VerifyConnection(bool usePrimaryController)
        {
            using (LdapConnection ldapConnection = new LdapConnection())
            {
                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);
                    ProbeDomainController(ldapConnection);

                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);
                    ProbeDomainController(ldapConnection);
                }
            }
        }

        void ProbeDomainController(LdapConnection connection)
        {
            // Both limits are set to 3, so an unresponsive controller fails quickly instead of
            // holding up the caller.
            connection.SetOption(LdapOption.LDAP_OPT_TIMELIMIT, 3);
            connection.SetOption(LdapOption.LDAP_OPT_NETWORK_TIMEOUT, 3);
            // Anonymous simple bind. No credentials are needed to tell whether the server answers.
            connection.Bind("SIMPLE", null, null);
            // A base-scope search on the empty DN reads the root DSE. Any error surfaces as an
            // LdapException to the caller.
            connection.Search("", "(objectClass=*)", null, LdapSearchScope.LDAP_SCOPE_BASE);
        }
       

        /// <summary>
        /// Authenticates the user by trying a simple bind as name@domain, once for each configured
        /// group's domain in turn, and stops at the first that succeeds. That group's DC components
        /// become the search base for the membership walk.
        /// </summary>
        private Group VerifyUserGroup(bool usePrimaryController, string userName, Group[] groups, string pass, out string failureReason)
        {
            var searchBase = string.Empty;
            var index = userName.LastIndexOf("\\", userName.Length);
            userName = userName.Substring(index + 1);

            using (LdapConnection ldapConnection = new LdapConnection())
            {
                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);

                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);

                }
                for (int i = 0; i < groups.Length; i++)
                {
                    try
                    {
                        // An empty password is rejected before binding. A simple bind with a name
                        // and no password is an unauthenticated bind, which servers can accept
                        // without checking anything.
                        if (string.IsNullOrEmpty(pass))
                            throw new LdapException("Password is empty.");
                        string userDN = GetDomainfromDN(groups[i].DN);
                        userDN = userName + "@" + userDN;
                        ldapConnection.Bind("SIMPLE", userDN, pass);
                        searchBase = GetSearchBaseFromDN(groups[i].DN);
                        break;
                    }
                    catch (Exception e)
                    {
                        // Failures on all groups but the last are swallowed so the next domain can
                        // be tried. The last failure sets failureReason and is rethrown with its
                        // original type.
                        if (i >= groups.Length - 1)
                        {
                            failureReason = "AuthenticationFailed " + e.Message;
                            throw;
                        }
                    }
                }
                // When groups is non-empty, this is reached only after a successful bind.
                Group lastParentGroup = FindLastParentGroup(ldapConnection, searchBase, userName,out failureReason, groups);

                ldapConnection.Dispose();
                return lastParentGroup;
            }
        }


        /// <summary>
        /// Binds once as the admin in the domain of searchBase, then runs one subtree search per
        /// id. It adds a User for every entry that has both sAMAccountName and distinguishedName,
        /// so an id that matches nothing adds nothing and the result can be shorter than userIds.
        /// </summary>
        private List<User> GetUserDNsFromDomain(bool usePrimaryController, string[] userIds,UserInfo adminUserInfo, string searchBase)
        {
            List<User> result = null;

            // search them in the target domain controller
            using (LdapConnection ldapConnection = new LdapConnection())
            {
                result = new List<User>();

                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);

                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);
                }
                string domainName = GetDomainfromDN(searchBase);
                string adminUserName = adminUserInfo.UserId + "@" + domainName;
                ldapConnection.Bind("SIMPLE", adminUserName, adminUserInfo.Password);

                foreach (string userId in userIds)
                {

                    var searchResultUsers = ldapConnection.Search(searchBase, "sAMAccountName=" + EscapeLdapFilterValue(userId), null, LdapSearchScope.LDAP_SCOPE_SUBTREE);

                    foreach (LdapEntry entry in searchResultUsers)
                    {
                        if (entry.Attributes.TryGetValue("sAMAccountName", out var userName) && userName.Count > 0)
                        {
                            string uId = userName[0].ToString();

                            if (entry.Attributes.TryGetValue("distinguishedName", out var distinguishedName) && distinguishedName.Count > 0)
                            {
                                result.Add(new User(uId, distinguishedName[0].ToString()));
                            }  
                        }
 
                    }


                }

                ldapConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Same steps as GetUserDNsFromDomain, with each hit wrapped as a Group.
        /// </summary>
        private List<Group> GetGroupDNsFromDomain(bool usePrimaryController, string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            List<Group> result = null;

            // search them in the target domain controller
            using (LdapConnection ldapConnection = new LdapConnection())
            {
                result = new List<Group>();

                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);

                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);
                }
                string domainName = GetDomainfromDN(searchBase);
                string adminUserName = adminUserInfo.UserId + "@" + domainName;
                ldapConnection.Bind("SIMPLE", adminUserName, adminUserInfo.Password);

                foreach (string userId in userIds)
                {

                    var searchResultUsers = ldapConnection.Search(searchBase, "sAMAccountName=" + EscapeLdapFilterValue(userId), null, LdapSearchScope.LDAP_SCOPE_SUBTREE);

                    foreach (LdapEntry entry in searchResultUsers)
                    {
                        if (entry.Attributes.TryGetValue("sAMAccountName", out var userName) && userName.Count > 0)
                        {
                            string uId = userName[0].ToString();

                            if (entry.Attributes.TryGetValue("distinguishedName", out var distinguishedName) && distinguishedName.Count > 0)
                            {
                                result.Add(new Group(uId, distinguishedName[0].ToString()));
                            }
                        }

                    }


                }

                ldapConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Binds as adminUserId in the domain of searchbase and returns the DN of the first
        /// matching entry that has a distinguishedName. Returns an empty string when none does.
        /// </summary>
        private string GetDNfromDomain(bool usePrimaryController, string adminUserId, string adminPass, string userName, string searchbase)
        {
            // search them in the target domain controller
            using (LdapConnection ldapConnection = new LdapConnection())
            {
                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);

                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);
                }
                string domainName = GetDomainfromDN(searchbase);
                domainName = adminUserId + "@" + domainName;
                ldapConnection.Bind("SIMPLE", domainName, adminPass);
                var searchResultUsers = ldapConnection.Search(searchbase, "(sAMAccountName=" + EscapeLdapFilterValue(userName) + ")", null, LdapSearchScope.LDAP_SCOPE_SUBTREE);

                foreach (LdapEntry entry in searchResultUsers)
                {
                    if (entry.Attributes.TryGetValue("distinguishedName", out var distinguishedName) && distinguishedName.Count > 0)
                    {
                        string dn = distinguishedName[0].ToString();

                        ldapConnection.Dispose();

                        return dn;
                    }

                }

                ldapConnection.Dispose();
            }
            return string.Empty;
        }

        /// <summary>
        /// Keeps only the DC components of a DN, in order. For "CN=Admins,OU=G,DC=corp,DC=com", the
        /// first DC part gets the initial separator, a space, and later ones get a comma, giving "
        /// DC=corp,DC=com".
        /// </summary>
        static string GetSearchBaseFromDN(string dn)
        {
            string[] parts = dn.Split(',');
            string searchbase = string.Empty;
            char sep = ' ';
            foreach (string part in parts)
            {
                if (!String.IsNullOrEmpty(searchbase))
                {
                    sep = ',';
                }
                // The key comparison ignores case but not surrounding spaces. "dc=corp" counts,
                // while " DC=corp" left over after a ", " separator does not.
                if (part.Split('=')[0].Equals("dc", System.StringComparison.InvariantCultureIgnoreCase))
                    searchbase += sep + part;
            }
            return searchbase;
        }

        /// <summary>
        /// Joins the values of the DC components with dots, so "OU=Svc,DC=corp,DC=example,DC=com"
        /// gives "corp.example.com". A DN with no DC parts gives an empty string, and bind names
        /// built from it then end in a bare "@".
        /// </summary>
        static string GetDomainfromDN(string dn)
        {
            StringBuilder domainFromDN = new StringBuilder();
            string[] parts = dn.Split(',');

            foreach (string part in parts)
            {
                string[] keyValue = part.Split('=');
                // Uses culture-sensitive ToLower. Only keyValue[1] is kept, so anything after a
                // second '=' in the same component is dropped.
                if (keyValue[0].ToLower().Equals("dc"))
                {
                    if (domainFromDN.Length > 0) domainFromDN.Append(".");
                    domainFromDN.Append(keyValue[1]);
                }
            }

            return domainFromDN.ToString();
        }


        /// <summary>
        /// Unlike GetDomainfromDN, this keeps the value of every component, not just the DC ones:
        /// "OU=Sales,DC=corp,DC=com" gives "Sales.corp.com". A component without '=' is kept whole,
        /// because IndexOf returns -1 and Substring(0) follows.
        /// </summary>
        static string ExtractDomainName(string path)
        {
            string result = "";
            string[] tokens = path.Split(',');
            foreach (string token in tokens)
            {
                int indexOfEqualTo = token.IndexOf('=');
                result += token.Substring(indexOfEqualTo + 1);
                result += ".";
            }
            // Removes the trailing dot added after the last token. Split always yields at least
            // one token, so there is always a dot to remove.
            result = result.Remove(result.Length - 1);
            return result;
        }

        /// <summary>
        /// Escapes the characters that RFC 4515 reserves in filter values as a backslash and two
        /// hex digits, so "a*b" becomes "a\2ab". Null or empty input is returned unchanged.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // Characters are handled one at a time from the input, so the backslashes
                    // added here are never escaped again.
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

        private void MakeLdapConnectionBasedonPort(LdapConnection ldapConnection, string domainController, int port)
        {
            // Only the exact port 636 selects LDAPS. Any other value connects with the library's
            // default scheme.
            if (port == 636)
            {
                ldapConnection.Connect(domainController, port, LdapSchema.LDAPS);
            }
            else
                ldapConnection.Connect(domainController, port);
        }

        /// <summary>
        /// Connects, binds as the user and returns one entry. With newUserDn it looks up
        /// newUserName under that DN. Without it, it reads the caller's own entry at UserDn with a
        /// base-scope search.
        /// </summary>
        private LdapEntry GetLdapEntryFromDomain(bool usePrimaryController, UserInfo userInformation, LdapConnection ldapConnection, string newUserDn = "", string newUserName = "")
        {
            if (usePrimaryController)
            {
                MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);
            }
            else
            {
                MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);
            }

           
            // Checked after connecting but before binding. The thrown LdapException does not
            // contain "Connect Error", so GetLDAPEntry does not fail over on it.
            if (string.IsNullOrEmpty(userInformation.Password))
                throw new LdapException("Password is empty.");
            // The bind domain comes from newUserDn when the caller's DN is unknown, otherwise from
            // the caller's DN.
            if (string.IsNullOrEmpty(userInformation.UserDn))
            {
                string domainName = GetDomainfromDN(newUserDn);
                string adminUserName = userInformation.UserId + "@" + domainName;
                ldapConnection.Bind("SIMPLE",adminUserName, userInformation.Password);
            }
            else
            {
                string domainName = GetDomainfromDN(userInformation.UserDn);
                string adminUserName = userInformation.UserId + "@" + domainName;
                ldapConnection.Bind("SIMPLE",adminUserName, userInformation.Password);

            }

            if (!string.IsNullOrEmpty(newUserDn))
            {
                var searchResultUsers = ldapConnection.Search(newUserDn, "(sAMAccountName=" + EscapeLdapFilterValue(newUserName) + ")", null, LdapSearchScope.LDAP_SCOPE_SUBTREE);

                // Returns the first entry; any further matches are ignored.
                foreach (LdapEntry entry in searchResultUsers)
                {
                    return entry;
                }
                return null;
            }
            else
            {
                // Only sAMAccountName and distinguishedName are requested, so later reads of
                // objectCategory or memberOf on this entry find nothing.
                var searchResultUsers = ldapConnection.Search(userInformation.UserDn, "(objectClass=*)", new[] { "sAMAccountName", "distinguishedName" }, LdapSearchScope.LDAP_SCOPE_BASE);

                return searchResultUsers.FirstOrDefault();

            }
            
        }

        /// <summary>
        /// Wraps GetLdapEntryFromDomain with the controller choice and one retry on the other
        /// controller, using the caller's connection. isGroup is only ever set to true, never
        /// reset.
        /// </summary>
        private LdapEntry GetLDAPEntry(UserInfo userInformation, LdapConnection ldapConnection, ref bool isGroup, string newUserDn="", string newUserName="")
        {
            LdapEntry result = null;
            bool tryPrimary = true;
            try
            {
                if (IsPrimaryDCAvailable())
                {
                    result = GetLdapEntryFromDomain(true, userInformation, ldapConnection, newUserDn, newUserName);
                }
                else if (this.SecondaryDCConfigured)
                {
                    tryPrimary = false;
                    result = GetLdapEntryFromDomain(false, userInformation, ldapConnection, newUserDn, newUserName);

                }

                if (result != null)
                {
                    // objectCategory holds a DN such as "CN=Group,CN=Schema,..." and is tested,
                    // lowercased, for the substring "group".
                    if (result.Attributes.TryGetValue("objectCategory", out var objectCategory) && objectCategory.Count > 0 && objectCategory[0].ToString().ToLower().Contains("group"))
                    {
                        isGroup = true;
                    }
                }

                return result;
            }
            catch (LdapException e)
            {
                // Every LdapException is written to the event log here, including ones that are
                // then retried or rethrown.
                AppUtil.LogEvent(e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                if (e.Message.Contains("Connect Error") && this.SecondaryDCConfigured)
                {
                    UseSecondary = tryPrimary;

                    _switchOverTime = DateTime.Now;
                    // Retries on the same connection object the failed attempt used.
                    return result = GetLdapEntryFromDomain(!tryPrimary, userInformation, ldapConnection, newUserDn, newUserName);
                }
                throw e;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Turns each memberOf value that starts with "CN=" into a lowercase role: the text up to
        /// the first comma, so "CN=Cache Admins,OU=G,DC=corp,DC=com" becomes "cache admins". A
        /// value with no comma throws from Substring, and values with another prefix are skipped.
        /// </summary>
        private void InitPrincipal(IIdentity identity, LdapEntry entry)
        {

            StringCollection roles = new StringCollection();
            
            if (entry.Attributes.TryGetValue("memberOf", out var memberOf) && memberOf.Count > 0)
            {
                foreach (var memberOfItem in memberOf)
                {
                    string userMemberOf = memberOfItem.ToString();
                    if (userMemberOf.StartsWith("CN=", System.StringComparison.OrdinalIgnoreCase))
                    {
                        string role = userMemberOf.Substring(3);
                        role = role.Substring(0, role.IndexOf(',')).ToLower();
                        roles.Add(role);
                    }
                }
            }


            // Built even with an empty role list, so a user with no groups still gets a principal.
            _principal = new CachePrincipal(identity, roles);

        }

        /// <summary>
        /// After binding as the admin in the domain of searchBase, lists every entry of objectClass
        /// group under it that has both attributes.
        /// </summary>
        private List<Group> GetAllGroupsFromDomain(bool usePrimaryController, UserInfo adminUserInformation, string searchBase)
        {
            List<Group> result = null;

            using (LdapConnection ldapConnection = new LdapConnection())
            {
                result = new List<Group>();
                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);

                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);

                }
                string domainName = GetDomainfromDN(searchBase);
                string adminUserName = adminUserInformation.UserId + "@" + domainName;
                ldapConnection.Bind("SIMPLE", adminUserName, adminUserInformation.Password);

                // Perform the search
                var searchResultUsers = ldapConnection.Search(searchBase, "(objectClass=group)", new[] { "sAMAccountName", "distinguishedName" }, LdapSearchScope.LDAP_SCOPE_SUBTREE);


                foreach (var entries in searchResultUsers)
                {
                    if (entries.Attributes.TryGetValue("sAMAccountName", out var sAMAccountNames) && sAMAccountNames.Count > 0)
                    {

                        var sAMAccountName = sAMAccountNames[0].ToString();

                        if (entries.Attributes.TryGetValue("distinguishedName", out var distinguishedNames) && distinguishedNames.Count > 0)
                        {

                            var distinguishedName = distinguishedNames[0].ToString();
                            result.Add(new Group(sAMAccountName, distinguishedName));
                        }
                    }
                }

                ldapConnection.Dispose();

            }
            return result;
        }

        /// <summary>
        /// Lists entries of objectClass user. In Active Directory computer objects also carry that
        /// class, so they can appear here too.
        /// </summary>
        private List<User> GetAllUsersFromDomain(bool usePrimaryController, UserInfo adminUserInformation, string searchBase)
        {
            List<User> result = null;

            using (LdapConnection ldapConnection = new LdapConnection())
            {
                result = new List<User>();
                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);
                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);
                }
                string domainName = GetDomainfromDN(searchBase);
                string adminUserName = adminUserInformation.UserId + "@" + domainName;
                ldapConnection.Bind("SIMPLE", adminUserName, adminUserInformation.Password);

                // Perform the search
                var searchResultUsers = ldapConnection.Search(searchBase, "(objectClass=user)", new[] { "sAMAccountName", "distinguishedName" }, LdapSearchScope.LDAP_SCOPE_SUBTREE);


                foreach (var entries in searchResultUsers)
                {
                    if (entries.Attributes.TryGetValue("sAMAccountName", out var sAMAccountNames) && sAMAccountNames.Count > 0)
                    {

                        var sAMAccountName = sAMAccountNames[0].ToString();

                        if (entries.Attributes.TryGetValue("distinguishedName", out var distinguishedNames) && distinguishedNames.Count > 0)
                        {

                            var distinguishedName = distinguishedNames[0].ToString();
                            result.Add(new User(sAMAccountName, distinguishedName));
                        }
                    }
                }

                ldapConnection.Dispose();

            }
            return result;
        }



        /// <summary>
        /// Only connects to the chosen controller. There is no bind, so userInformation plays no
        /// part.
        /// </summary>
        private bool VerifyConnectionToDomain(bool usePrimaryController, UserInfo userInformation)
        {
            bool result = false;

            using (LdapConnection ldapConnection = new LdapConnection())
            {
                if (usePrimaryController)
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _domainController, _port);


                }
                else
                {
                    MakeLdapConnectionBasedonPort(ldapConnection, _secondaryDomainController, _secondaryPort);

                    
                }

                result = true;

            }
            return result;
        }

        /// <summary>
        /// Answers from failover state, not from the network. It returns false only when
        /// UseSecondary and EnableSwitchOverToSecondary are both set and the last switch was under
        /// 60 seconds ago. After a switch at 12:00:00, a call at 12:00:45 sees 45 s and uses the
        /// secondary; one at 12:01:05 sees 65 s and tries the primary again.
        /// </summary>
        private bool IsPrimaryDCAvailable()
        {
            if (this.UseSecondary && this.EnableSwitchOverToSecondary && _switchOverTime != null)
            {
                if (DateTime.Now.Subtract((DateTime)_switchOverTime).TotalSeconds < 60)
                    return false;
            }
            return true;
        }
        #endregion

    }
}
