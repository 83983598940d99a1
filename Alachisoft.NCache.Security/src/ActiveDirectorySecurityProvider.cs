/*
 * Queries and authenticates against an Active Directory server over LDAP, with an optional
 * secondary domain controller as a fallback. Each public lookup first asks IsPrimaryDCAvailable
 * which controller to use, then calls a private worker that binds through CreateDirectoryEntry and
 * runs a DirectorySearcher. If a worker throws a COMException whose message says the server is not
 * operational and a secondary is configured, the lookup records a switch-over time, sets
 * UseSecondary and retries once on the other controller. The switch-over state and Principal live
 * in instance fields, so every call on the same provider shares them.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text;


using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Security.Config;


namespace Alachisoft.NCache.Security
{
    /// <summary>
    /// Holds connection settings for a primary controller and an optional secondary one. Initialize
    /// must run before any lookup, because the LDAP paths are rebuilt from these fields on every
    /// call.
    /// </summary>
    public class ActiveDirectorySecurityProvider : ISecurityProvider
    {
        #region / --------------- Private Fields ---------------- /

        private int _port;
        private string _domainController;

        /// <summary>
        /// A null or empty secondary host means there is no fallback: SecondaryDCConfigured becomes
        /// false, and failures on the primary are not retried.
        /// </summary>
        private int _secondaryPort;
        private string _secondaryDomainController;

        /// <summary>
        /// InitPrincipal replaces this each time GetCacheIdentityOfUser resolves a user, so it
        /// reflects the most recent successful lookup on this instance.
        /// </summary>
        private IPrincipal _principal;

        /// <summary>
        /// Null until the first switch-over. After that it holds the local time of the latest
        /// switch-over and drives the one-minute window in IsPrimaryDCAvailable.
        /// </summary>
        private DateTime? _switchOverTime = null;

        #endregion

        #region / --------------- Constructor ------------------ /

        /// <summary>
        /// Leaves every field at its default. Initialize has to be called before any lookup;
        /// otherwise the LDAP path is built from a null host and port 0.
        /// </summary>
        public ActiveDirectorySecurityProvider()
        { 
        
        }

        public ActiveDirectorySecurityProvider(string domainController, int port)
        {
            // 389 is the standard LDAP port; passing a null secondary host disables fallback.
            Initialize(domainController, port, null, 389);
        }

        /// <summary>
        /// Only stores the values and attempts no connection, so an unreachable host shows up later
        /// as a COMException from a lookup.
        /// </summary>
        public void Initialize(string domainController, int port, 
            string secondaryDomainController = null, int secondaryPort = 389)
        {
            _domainController = domainController;
            _port = port;

            _secondaryDomainController = secondaryDomainController;
            _secondaryPort = secondaryPort;
        }

        #endregion

        #region / --------------- Properties ----------------- /

        public string DomainController { get { return _domainController; } }

        public int Port { get {  return _port; } }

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
            get { return _principal; }
            set { _principal = value; }
        }

        /// <summary>
        /// The failover handlers set this. It becomes true when the primary failed and the retry
        /// went to the secondary, and false when the secondary failed and the retry went to the
        /// primary.
        /// </summary>
        public bool UseSecondary { get; set; }

        /// <summary>
        /// Must be true for IsPrimaryDCAvailable to honour a recent switch-over; when it is false,
        /// every call starts on the primary, even right after the primary failed.
        /// </summary>
        public bool EnableSwitchOverToSecondary { get; set; }

        #endregion

        #region / -------------- Private Methods ---------------- /

        private DirectoryEntry CreateDirectoryEntry(bool usePrimary, UserInfo userInformation, string searchBase)
        {
            return new DirectoryEntry((usePrimary ? LDAPPath : SecondaryLDAPPath) + "/" + searchBase,
                userInformation.UserDn, userInformation.Password, AuthenticationTypes.None);
        }

        /// <summary>
        /// Escapes the characters that have meaning inside an LDAP filter value, writing each as a
        /// backslash and two hex digits, so an input value cannot change the filter's structure.
        /// For example, a*b(c) becomes a\2ab\28c\29. Null and empty strings come back unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder(value.Length);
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

        /// <summary>
        /// Runs a subtree search from the search base for objects that are both of class user and
        /// of category person, chasing referrals. Each hit becomes a User built from the first
        /// sAMAccountName value and the first distinguishedName value.
        /// </summary>
        private List<User> GetDomainUsersFromDomainController(bool usePrimaryController, UserInfo adminUserInformation, string searchBase)
        {
            List<User> users = new List<User>();

            using (DirectoryEntry adminDirectoryEntry = CreateDirectoryEntry(usePrimaryController, adminUserInformation, searchBase))
            {
                DirectorySearcher directorySearcher = new DirectorySearcher(adminDirectoryEntry);
                directorySearcher.SearchScope = SearchScope.Subtree;
                directorySearcher.ReferralChasing = ReferralChasingOption.All;
                directorySearcher.Filter = "(&(objectClass=user)(objectCategory=person))";

                using (DirectorySearcher searcher = directorySearcher)
                {
                    searcher.PropertiesToLoad.Add("SAMAccountname");
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    // A non-zero page size turns on paged retrieval, so results arrive in pages of
                    // 1000 and FindAll walks every match instead of stopping after a single
                    // response.
                    searcher.PageSize = 1000;

                    SearchResultCollection adSearchResultCollection = searcher.FindAll();

                    foreach (SearchResult adSearchResult in adSearchResultCollection)
                    {
                        users.Add(new User(adSearchResult.Properties["SAMAccountname"][0].ToString(),
                                            adSearchResult.Properties["distinguishedName"][0].ToString()));
                    }
                }
            }

            return users;
        }

        /// <summary>
        ///     Returns true, if the script checking conditions determines the
        ///     use of primary domain controller.
        /// </summary>
        private bool IsPrimaryDCAvailable()
        {
            // The secondary is preferred only when three things hold: a switch-over has happened,
            // UseSecondary is still set, and switching is enabled. For example, 45 seconds after a
            // switch-over this returns false; at 61 seconds it returns true, and the next call
            // tries the primary again.
            if (this.UseSecondary && this.EnableSwitchOverToSecondary && this._switchOverTime.HasValue)
            {
                //  Keep using the secondary domain controller for a minute after
                //  the switch over. When more than a minute has passed we will
                //  again try the primary domain controller.
                if (DateTime.Now.Subtract(_switchOverTime.Value).TotalSeconds < 60)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        ///     Gets all Domain Users
        /// </summary>
        /// <param name="adminUserInformation">Credentials of the administrator used for the search</param>
        public List<User> GetAllDomainUsers(UserInfo adminUserInformation, string searchBase)
        {
            // Starts empty, so the result is an empty list rather than null when the primary is
            // unavailable and no secondary is configured, or when a failure is logged.
            List<User> list = new List<User>();

            // Records which controller the try block targeted, so the catch block can retry on the
            // other one.
            bool usePrimary = true;
            try
            {
                if (IsPrimaryDCAvailable())
                {
                    list = GetDomainUsersFromDomainController(true, adminUserInformation, searchBase);
                }
                else if (this.SecondaryDCConfigured)
                {
                    usePrimary = false;
                    list = GetDomainUsersFromDomainController(false, adminUserInformation, searchBase);
                }
            }
            catch (COMException cEx)
            {
                // The message text is the only signal used to recognise an unreachable server. Any
                // other COMException, and any failure of the retry itself, reaches the caller,
                // because an exception thrown inside a catch block is not handled by the sibling
                // catch below.
                if (cEx.Message.Contains("server is not operational") && SecondaryDCConfigured)
                {   
                    //  Use Secondary Domain Controller in case Primary is down
                    this.UseSecondary = usePrimary;
                    this._switchOverTime = DateTime.Now;

                    list = GetDomainUsersFromDomainController(!usePrimary, adminUserInformation, searchBase);
                }
                else
                {
                    throw cEx;
                }
            }
            catch (Exception ex)
            {
                // Failures that are not COM errors are written to the event log, and the method
                // returns the list as it stands, normally empty.
                AppUtil.LogEvent(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
            return list;
        }

        /// <summary>
        ///     Gets the DirectoryEntry instance specified for user
        /// </summary>
        private DirectoryEntry GetDirectoryEntryFromDomainController(bool usePrimaryController, UserInfo userInformation)
        {
            // Strips an optional domain prefix from the user id. DOMAIN\alice gives index 6 and
            // username alice, while alice alone gives -1 and the whole string.
            int indx = userInformation.UserId.LastIndexOf("\\", userInformation.UserId.Length);
            string username = userInformation.UserId.Substring(indx + 1);
            DirectoryEntry de = null;

            // Binds as the user being looked up and searches from that user's own DN, so the
            // lookup runs under the user's own credentials rather than an administrator's.
            using (DirectoryEntry ade = CreateDirectoryEntry(usePrimaryController, userInformation, userInformation.UserDn))
            {
                using (DirectorySearcher ds = new DirectorySearcher(ade))
                {
                    ds.Filter = "samaccountname=" + EscapeLdapFilterValue(username);
                    ds.PropertiesToLoad.Add("cn");

                    SearchResult searchResult = ds.FindOne();

                    if (searchResult != null)
                    {
                        // This entry is not disposed here; the caller takes ownership of it.
                        de = searchResult.GetDirectoryEntry();
                    }
                }
            }

            return de;
        }

        /// <summary>
        /// Shared by GetCacheIdentityOfUser and VerifyUser. A COMException that is not a
        /// server-down error is swallowed and null is returned. Every other exception is rethrown
        /// for the callers to log.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(UserInfo userInformation)
        {
            bool usePrimary = true;
            DirectoryEntry de = null;

            try
            {
                if (IsPrimaryDCAvailable())
                {
                    de = GetDirectoryEntryFromDomainController(true, userInformation);
                }
                else if (this.SecondaryDCConfigured)
                {
                    usePrimary = false;
                    de = GetDirectoryEntryFromDomainController(false, userInformation);
                }
            }
            catch (COMException cEx)
            {
                if (cEx.Message.Contains("server is not operational") && this.SecondaryDCConfigured)
                {
                    //  Use Secondary Domain Controller in case Primary is down
                    this.UseSecondary = usePrimary;
                    this._switchOverTime = DateTime.Now;

                    de = GetDirectoryEntryFromDomainController(!usePrimary, userInformation);                   
                }
            }
            catch (Exception)
            {
                throw;
            }

            return de;
        }

        /// <summary>
        ///     Gets teh CacheIdentity instance specified for user
        /// </summary>
        public IIdentity GetCacheIdentityOfUser(UserInfo userInformation)
        {
            CacheIdentity identity = null;

            try
            {
                DirectoryEntry de = GetDirectoryEntry(userInformation);

                if (de != null)
                {
                    identity = new CacheIdentity(de);
                    // Rebuilds the shared Principal from the group memberships on the entry, for
                    // the identity just created.
                    InitPrincipal(identity, de);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a rethrown directory error, is logged and reported as a
                // null identity.
                AppUtil.LogEvent(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                identity = null;
            }
            return identity;
        }

        /// <summary>
        ///     Vertifies the user       
        /// </summary>
        public bool VerifyUser(UserInfo userInformation)
        {
            try
            {
                // A user counts as verified when the entry can be found using the user's own
                // credentials. A missing entry, a swallowed COM error or a logged exception all
                // give false.
                if (GetDirectoryEntry(userInformation) != null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                AppUtil.LogEvent(ex.ToString(), EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Gets the domian according to credentials of user  
        /// </summary>
        private string GetDomain(bool usePrimaryController, UserInfo userInformation, string searchBase)
        {
            string domain = "";

            // Binds to the search base and takes the path of the first search result;
            // ExtractDomainName turns that path into a dotted domain name.
            using (DirectoryEntry de = CreateDirectoryEntry(usePrimaryController, userInformation, searchBase))
            {
                using (DirectorySearcher ds = new DirectorySearcher(de))
                {
                    SearchResult sr = ds.FindOne();
                    domain = ExtractDomainName(sr.Path);
                }
            }

            return domain;
        }

        /// <summary>
        /// Gets the domian according to credentials of user  
        /// </summary>
        public string GetDomainName(UserInfo userInformation, string searchBase)
        {
            // Remains empty in three cases: the primary is unavailable and no secondary is
            // configured, a COM error other than server-down occurs, or an exception is logged.
            string domain = "";

            bool usePrimary = true;
            try
            {
                if (IsPrimaryDCAvailable())
                {
                    domain = GetDomain(true, userInformation, searchBase);
                }
                else if (this.SecondaryDCConfigured)
                {
                    usePrimary = false;
                    domain = GetDomain(false, userInformation, searchBase);
                }
            }
            catch (COMException cEx)
            {
                if (cEx.Message.Contains("server is not operational") && SecondaryDCConfigured)
                {
                    //  Use Secondary Domain Controller in case Primary is down
                    this.UseSecondary = usePrimary;
                    this._switchOverTime = DateTime.Now;

                    domain = GetDomain(!usePrimary, userInformation, searchBase);

                    
                }
            }
            catch (Exception ex)
            {
                AppUtil.LogEvent(ex.ToString(), EventLogEntryType.Error);
            }

            return domain;
        }

        private List<User> GetUsersDNsFromDomain(bool usePrimaryController, string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            // Looks up each id in turn with the same searcher, changing only the filter. Ids with
            // no match are skipped, so the list can be shorter than the input. It keeps input
            // order, and a duplicate id produces a duplicate entry.
            List<User> usersList = null;
            usersList = new List<User>();

            using (DirectoryEntry adminDirectoryEntry = CreateDirectoryEntry(usePrimaryController, adminUserInfo, searchBase))
            {
                using (DirectorySearcher ds = new DirectorySearcher(adminDirectoryEntry))
                {
                    foreach (string userId in userIds)
                    {
                        ds.Filter = "SAMAccountname=" + EscapeLdapFilterValue(userId);
                        ds.PropertiesToLoad.Add("distinguishedName");

                        SearchResult searchResults = ds.FindOne();

                        if (searchResults != null)
                        {
                            DirectoryEntry de = searchResults.GetDirectoryEntry();
                            PropertyValueCollection obj = de.Properties["distinguishedName"];
                            // obj[0] is the first distinguishedName value of the matched account.
                            usersList.Add(new User(userId, obj[0].ToString()));
                        }
                    }
                }
            }

            return usersList;
        }

        /// <summary>
        /// Gets the distinguish names of user       
        /// </summary>       
        public List<User> GetUserDNs(string[] userIds, UserInfo adminUserInfo, string searchBase)
        {
            // Returns null rather than an empty list in two cases: the primary is unavailable and
            // no secondary is configured, or an exception is logged.
            List<User> usersList = null;

            bool usePrimary = true;
            
            try
            {
                if (IsPrimaryDCAvailable())
                {
                    return usersList = GetUsersDNsFromDomain(true, userIds, adminUserInfo, searchBase);
                }
                else if (this.SecondaryDCConfigured)
                {
                    usePrimary = false;
                    return usersList = GetUsersDNsFromDomain(false, userIds, adminUserInfo, searchBase);
                }
            }
            catch (COMException cEx)
            {
                if (cEx.Message.Contains("server is not operational") && SecondaryDCConfigured)
                {
                    //  Use Secondary Domain Controller in case Primary is down
                    this.UseSecondary = usePrimary;
                    this._switchOverTime = DateTime.Now;

                    usersList = GetUsersDNsFromDomain(!usePrimary, userIds, adminUserInfo, searchBase);

                    return usersList;
                }
                else
                {
                    // Other COM errors propagate to the caller without being logged.
                    throw;
                }
            }
            catch (Exception ex)
            {
                AppUtil.LogEvent(ex.ToString(), EventLogEntryType.Error);
                usersList = null;
            }

            return usersList;
        }

        private bool VerifyConnectionToDomain(bool usePrimaryController, UserInfo userInformation)
        {
            bool connected = false;
            // Binds with the plain user id rather than a DN, and uses the default authentication
            // types of DirectoryEntry.
            string ldapPath = usePrimaryController ? LDAPPath : SecondaryLDAPPath;

            using (DirectoryEntry de = new DirectoryEntry(ldapPath,
                                                      userInformation.UserId,
                                                      userInformation.Password))
            {
                DirectorySearcher searcher = new DirectorySearcher(de);
                // The search forces the bind to happen. A failed bind throws, so connected becomes
                // true only when the search returns.
                searcher.FindOne();
                connected = true;
            }

            return connected;
        }
        public bool VerifyConnection(UserInfo userInformation)
        {

            // Stays false when the primary is unavailable and no secondary is configured, or when
            // a non-COM failure is logged.
            bool connected = false;

            bool usePrimary = true;
            
            try
            {
                if (IsPrimaryDCAvailable())
                {
                    connected = VerifyConnectionToDomain(true, userInformation);
                }
                else if (this.SecondaryDCConfigured)
                {
                    usePrimary = false;
                    connected = VerifyConnectionToDomain(false, userInformation);
                }

            }
            catch (COMException cEx)
            {
                if (cEx.Message.Contains("server is not operational") && SecondaryDCConfigured)
                {
                    //  Use Secondary Domain Controller in case Primary is down
                    this.UseSecondary = usePrimary;
                    this._switchOverTime = DateTime.Now;

                    connected = VerifyConnectionToDomain(!usePrimary, userInformation);

                    return connected;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                AppUtil.LogEvent(ex.ToString(), EventLogEntryType.Error);
            }

            return connected;
        }
        private void InitPrincipal(IIdentity identity, DirectoryEntry de)
        {
            // Collects lower-cased group names from the memberOf values. For example, CN=Cache
            // Admins,OU=Groups,DC=corp,DC=local loses its CN= prefix, is cut at the first comma
            // and yields cache admins.
            StringCollection adRollsList = new StringCollection();
            PropertyValueCollection memVC = de.Properties["memberOf"];

            if (memVC != null)
            {
                for (int i = 0; i < memVC.Count; i++)
                {
                    string str = memVC[i].ToString().Substring(3); //for removing flags "CN="
                    str = str.Substring(0, str.IndexOf(',')).ToLower();
                    adRollsList.Add(str);
                }
            }

            // Overwrites the Principal shared by this provider instance.
            _principal = new CachePrincipal(identity, adRollsList);
        }

        /// <summary>
        /// Takes the text after the first '=' in each comma-separated part and joins the results
        /// with dots. For example, DC=corp,DC=local builds corp.local. in the loop, and removing
        /// the trailing dot gives corp.local. A part with no '=' is taken whole, because IndexOf
        /// returns -1.
        /// </summary>
        private static string ExtractDomainName(string path)
        {
            string domain = "";

            string[] properties = path.Split(',');

            foreach (string prop in properties)
            {
                int indxEqual = prop.IndexOf('=');
                domain += prop.Substring(indxEqual + 1);
                domain += ".";
            }

            domain = domain.Remove(domain.Length - 1);
            return domain;
        }
        #endregion

        #region / ------------ Private Properties -------------- /

        /// <summary>
        /// Rebuilt on every access, so values changed through Initialize apply to the next lookup.
        /// </summary>
        private string LDAPPath
        {
            get { return "LDAP://" + _domainController + ":" + _port.ToString(); }
        }

        private string SecondaryLDAPPath
        {
            get { return "LDAP://" + _secondaryDomainController + ":" + _secondaryPort.ToString(); }
        }

        /// <summary>
        /// Decides whether any failover is attempted; a null or empty secondary host disables it.
        /// </summary>
        public bool SecondaryDCConfigured
        {
            get {  return !string.IsNullOrEmpty(_secondaryDomainController);  }
        }

        #endregion
    }
}
