/*
 * Wraps an LDAP directory provider so callers can check that a domain controller is reachable,
 * verify stored credentials, list domain users, gMSA accounts and groups, and reconcile stored
 * administrator lists with newly chosen ids. The constructor picks a provider for the platform,
 * initializes it with the primary and secondary controllers, and records in IsConnected whether
 * the credentials verified. Most queries return empty results or throw while that flag is false.
 * The GetUpdated* methods diff old and new lists with MatchesAccount and pass only the added ids
 * to GetAdministratorsInformation*, which all go through ResolveAccounts, optionally via helpers
 * from DirectoryResolver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management.Util;
using Microsoft.Extensions.Logging;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.Security;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class SecurityHelper
    {

        /// <summary>
        /// Bind credentials passed to every provider call made by this helper; ResolveAccounts also
        /// reads this field from other helper instances.
        /// </summary>
        private UserInfo userInformation;
        /// <summary>
        /// Created and initialized once in the constructor and reused for every later query.
        /// </summary>
        private ISecurityProvider securityProvider;
        private string domainController;
        private string port;
        private string secondaryDomainController;
        private string secondaryPort;
        /// <summary>
        /// Default scope for searches; ResolveAccounts uses it only when no distinguished name is
        /// known for an id.
        /// </summary>
        private string searchBase;

        /// <summary>
        /// Checks the host and port format first, then tries a TCP connect with a 5 second limit.
        /// The two format checks throw ArgumentException before the try block, so they reach the
        /// caller unchanged. Any connect failure or timeout becomes InvalidOperationException.
        /// </summary>
        public static async Task ValidateControllerEndpointAsync(string host, string port)
        {
            if (string.IsNullOrWhiteSpace(host) || Uri.CheckHostName(host.Trim()) == UriHostNameType.Unknown)
            {
                throw new ArgumentException("Provide a valid domain controller name or IP address.");
            }

            // Example: "389" parses to 389 and passes, while "0", "70000" or "abc" are rejected.
            if (!int.TryParse(port, out int portNumber) || portNumber is < 1 or > 65535)
            {
                throw new ArgumentException("Provide a domain controller port between 1 and 65535.");
            }

            using var client = new TcpClient();
            try
            {
                var connection = client.ConnectAsync(host.Trim(), portNumber);
                // Whichever task finishes first wins; if the delay wins, the TimeoutException is
                // caught below and rewrapped like any other failure.
                if (await Task.WhenAny(connection, Task.Delay(TimeSpan.FromSeconds(5))) != connection)
                {
                    throw new TimeoutException();
                }
                // Awaiting the finished connect task rethrows its exception if it faulted, so a
                // refused connection also lands in the catch block.
                await connection;
            }
            catch (Exception)
            {
                throw new InvalidOperationException($"Unable to reach domain controller {host}:{port}. Check the address and port.");
            }
        }

        /// <summary>
        /// Builds a throwaway provider from the settings without a logger and runs one account
        /// search. gMSA results are requested only on Windows, whatever includeGmsa says.
        /// </summary>
        public static DirectoryAccountSearchResult SearchDirectoryAccounts(SecurityModel settings, string term, bool includeGmsa, CancellationToken cancellationToken)
        {
            ISecurityProvider provider = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? new LDAPSecurityProvider()
                : new LDAPSecurityProviderUnix();
            // int.Parse throws if settings.Port is null or not numeric; a null secondary port is
            // replaced by "389" before parsing.
            provider.Initialize(null, settings.DomainController, int.Parse(settings.Port), settings.SecondaryDomainController, int.Parse(settings.SecondaryPort ?? "389"));
            return provider.SearchDirectoryAccounts(new UserInfo
            {
                UserId = settings.UserName,
                Password = settings.Password,
                UserDn = settings.DistinguishedName,
            }, settings.SearchBase, term, includeGmsa && RuntimeInformation.IsOSPlatform(OSPlatform.Windows), cancellationToken);
        }

        /// <summary>
        /// Both port strings go to int.Parse, so each must be a numeric string or construction
        /// throws. A logger is wrapped in SecurityLoggerWeb only when one is given; otherwise the
        /// provider is initialized with a null logger.
        /// </summary>
        public SecurityHelper(string domainController, string port, string secondaryDomainController, string secondaryPort,
            UserInfo userInformation, string searchBase, bool throwError, Microsoft.Extensions.Logging.ILogger logger = null)
        {
            SecurityLoggerWeb securityLogger = null;
            if(logger != null)
            {
                securityLogger = new SecurityLoggerWeb(logger);
            }
            this.userInformation = userInformation;
            this.searchBase = searchBase;
            this.domainController = domainController;
            this.port = port;
            this.secondaryDomainController = secondaryDomainController;
            this.secondaryPort = secondaryPort;

            // GetSecurityProvider always reports alreadyConnected as false, so the first branch
            // below runs and the credentials are verified on construction.
            securityProvider = GetSecurityProvider(throwError, out var alreadyConnected);
            securityProvider.Initialize(securityLogger, domainController, int.Parse(port), secondaryDomainController, int.Parse(secondaryPort));
            if (!alreadyConnected)
                IsConnected = VerifyConnection(throwError);
            else
                IsConnected = true;
        }

	  /// <summary>
	  /// Set by the constructor from VerifyConnection; the list and lookup methods check it before
	  /// calling the provider.
	  /// </summary>
	  public bool IsConnected { get; set; }

        /// <summary>
        /// Maps a distinguished name to a helper bound to the directory that holds it.
        /// ResolveAccounts uses it to look up accounts outside this helper's own search base.
        /// </summary>
        public Func<string, SecurityHelper> DirectoryResolver { get; set; }

	  /// <summary>
	  /// Runs the lookup on a background task and returns user ids sorted with the default string
	  /// comparer; the result is an empty list when not connected.
	  /// </summary>
	  public Task<List<string>> GetActiveDomainUsers(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                var listUsers =new List<string>();
                if (IsConnected)
                {
                    List<User> users = securityProvider.GetAllDomainUsers(userInformation, searchBase);
                    foreach (User user in users)
                    {
                        listUsers.Add(user.Id);
                    }
                }

                listUsers.Sort();
                return listUsers;
            },cancellationToken);
        }

        /// <summary>
        /// Same shape as GetActiveDomainUsers, but for gMSA accounts.
        /// </summary>
        public Task<List<string>> GetActiveDomainGmsaUsers(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                var listUsers =new List<string>();
                if (IsConnected)
                {
                    List<GmsaUser> users = securityProvider.GetAllDomainGmsaUsers(userInformation, searchBase);
                    foreach (GmsaUser user in users)
                    {
                        listUsers.Add(user.Id);
                    }
                }

                listUsers.Sort();
                return listUsers;
            },cancellationToken);
        }
	  	/// <summary>
	  	/// Returns users, then gMSA accounts (Windows only and when getGmsaUsers is true), then
	  	/// groups, each tagged with a Type string and its DN. Groups are fetched before gMSA
	  	/// accounts but appended after them. The combined list is not sorted, and it is empty when
	  	/// not connected.
	  	/// </summary>
	  	public Task<List<LdapUser>> GetActiveDomainLdapUsersOrGroups(CancellationToken cancellationToken,bool getGmsaUsers=true)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                var listAll =new List<LdapUser>();
                if (IsConnected)
                {
                    List<User> users = securityProvider.GetAllDomainUsers(userInformation, searchBase);
                    List<Group> groups = securityProvider.GetAllDomainGroups(userInformation, searchBase);

                    foreach (User user in users)
                    {
                        listAll.Add(new LdapUser { UserName = user.Id,Type="User",DN=user.DN });
                    }
                    if (getGmsaUsers && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        List<GmsaUser> gmsaUsers = securityProvider.GetAllDomainGmsaUsers(userInformation, searchBase);
                        foreach (GmsaUser user in gmsaUsers)
                        {
                            listAll.Add(new LdapUser { UserName = user.Id, Type = "Gmsa User", DN = user.DN });
                        }
                    }
                    foreach (Group group in groups)
                    {
                        listAll.Add(new LdapUser { UserName = group.Id, Type = "Group",DN=group.DN });
                    }
                }

                return listAll;
            },cancellationToken);
        }

        /// <summary>
        /// Returns the provider's verdict on the stored credentials and discards the failure
        /// reason. Directory COM exceptions are rethrown only when throwError is true; every other
        /// exception is swallowed and yields false.
        /// </summary>
        public bool VerifyConnection(bool throwError = false)
        {
            bool isConnected = false;
            try
            {
                string reason;
                isConnected = securityProvider.VerifyUser(userInformation, out reason);
            }
            catch (System.DirectoryServices.DirectoryServicesCOMException COMex)
            {
                if(throwError)
                    throw COMex;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                if (throwError)
                    throw ex;
            }
            catch (Exception) { }
            return isConnected;
        }

        /// <summary>
        /// On Windows, checks whether the current process identity is in the built-in
        /// Administrators role; on any other platform it returns true without checking.
        /// </summary>
        public bool AmIAdministrator()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);

                bool isAdmin = false;
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    isAdmin = true;
                }
                return isAdmin;
            }
            return true;
        }

        public string GetDomainName()
        {
            // Throws a bare Exception rather than querying with unverified credentials.
            if (!IsConnected)
                throw new Exception();
            return securityProvider.GetDomainName(userInformation, searchBase);
        }

        public bool VerifyAndUpdateModelDomainUser()
        {
            string failureReason;
            // The && short-circuits, so no provider call happens while disconnected; when
            // connected, the credentials are verified again rather than relying on the cached
            // flag.
            if (IsConnected && securityProvider.VerifyUser(userInformation, out failureReason))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs verification only to obtain failureReason; the provider's true or false result is
        /// dropped and IsConnected is left unchanged.
        /// </summary>
        public void VerifyUsers(out string failureReason)
        {
            securityProvider.VerifyUser(userInformation, out failureReason);
        }

        public Group VerifyUserInGroup(Group[] groups, out string failureReason)
        {
            failureReason = null;
            // Authorizes with the raw user id and password rather than the whole UserInfo; the
            // provider returns the matching group and sets failureReason.
            return securityProvider.AuthorizeUserUsingGroups(userInformation.UserId, userInformation.Password, groups, out failureReason);
        }

        /// <summary>
        /// Resolves each id to a directory user through ResolveAccounts. A DirectoryResolver allows
        /// this even when this helper is disconnected, but then ids without a known DN still fall
        /// back to this helper and fail there. With no connection and no resolver, an empty id list
        /// gives an empty result and any other list throws.
        /// </summary>
        public List<User> GetAdministratorsInformation(string[] administratorIds, SecurityModel securityModel, IDictionary<string, string> distinguishedNames = null)
        {
            if (IsConnected || DirectoryResolver != null)
            {
                return ResolveAccounts(administratorIds, distinguishedNames, (provider, user, ids, scope) => provider.GetUserDNs(ids, user, scope), account => account.DN);
            }
            if (administratorIds.Length > 0)
            {
                throw new InvalidOperationException("Unable to authenticate with the configured domain credentials.");
            }
            return new List<User>();
        }

        /// <summary>
        /// gMSA counterpart of GetAdministratorsInformation with the same connection rules.
        /// </summary>
        public List<GmsaUser> GetAdministratorsInformationGmsaUsers(string[] administratorIds, SecurityModel securityModel, IDictionary<string, string> distinguishedNames = null)
        {
            if (IsConnected || DirectoryResolver != null)
            {
                return ResolveAccounts(administratorIds, distinguishedNames, (provider, user, ids, scope) => provider.GetGmsaUserDNs(ids, user, scope), account => account.DN);
            }
            if (administratorIds.Length > 0)
            {
                throw new InvalidOperationException("Unable to authenticate with the configured domain credentials.");
            }
            return new List<GmsaUser>();
        }

        /// <summary>
        /// Group counterpart of GetAdministratorsInformation with the same connection rules.
        /// </summary>
        public List<Group> GetAdministratorsInformationGroup(string[] administratorIds, SecurityModel securityModel, IDictionary<string, string> distinguishedNames = null)
        {
            if (IsConnected || DirectoryResolver != null)
            {
                return ResolveAccounts(administratorIds, distinguishedNames, (provider, user, ids, scope) => provider.GetGroupDNs(ids, user, scope), account => account.DN);
            }
            if (administratorIds.Length > 0)
            {
                throw new InvalidOperationException("Unable to authenticate with the configured domain credentials.");
            }
            return new List<Group>();
        }



        /// <summary>
        /// Chooses the Unix LDAP provider on Linux and the Windows one everywhere else, and turns
        /// on fail-over to the secondary controller. throwError is not read here and
        /// alreadyConnected is always false.
        /// </summary>
        private ISecurityProvider GetSecurityProvider(bool throwError, out bool alreadyConnected)
        {
            alreadyConnected = false;

            ISecurityProvider securityProvider;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                securityProvider = new LDAPSecurityProviderUnix();
            }
            else
            {
                securityProvider = new LDAPSecurityProvider();
            }

            securityProvider.EnableSwitchOverToSecondary = true;

            return securityProvider;
        }
        /// <summary>
        /// Returns newly resolved users first, followed by the old entries that are still selected.
        /// Example: old [a, b] and new ["b", "c"] resolve only "c", drop a, and return [c, b]. The
        /// caller's ArrayList is modified in place, and each entry must be a User, since the
        /// as-cast would otherwise give null. A new id listed twice and absent from the old list is
        /// resolved twice.
        /// </summary>
        public ArrayList GetUpdatedUsers(SecurityModel securityModel, ArrayList oldAdministrators, string[] newAdminitratorList, IDictionary<string, string> distinguishedNames = null)
        {
            List<string> actualList = new List<string>();
            //first identify the users which are not in the old list yet
            for (int i = 0; i < newAdminitratorList.Count(); i++)
            {
                bool alreadyStored = false;
                for (int j = 0; j < oldAdministrators.Count; j++)
                {
                    // An id counts as stored only if MatchesAccount accepts both the id and any DN
                    // supplied for it.
                    if (MatchesAccount(newAdminitratorList[i], (oldAdministrators[j] as User).Id, (oldAdministrators[j] as User).DN, distinguishedNames))
                    {
                        alreadyStored = true;
                        break;
                    }
                }
                if (!alreadyStored)
                    actualList.Add(newAdminitratorList[i]);
            }

            //next remove the ones which has been removed form admininstrator's list.
            for (int i = 0; i < oldAdministrators.Count; i++)
            {
                bool stillListed = false;
                for (int j = 0; j < newAdminitratorList.Count(); j++)
                {
                    if (MatchesAccount(newAdminitratorList[j], (oldAdministrators[i] as User).Id, (oldAdministrators[i] as User).DN, distinguishedNames))
                    {
                        stillListed = true;
                        break;
                    }
                }
                if (!stillListed)
                {
                    // The list shrinks by one, so i is stepped back to recheck the element that
                    // moved into this index.
                    oldAdministrators.Remove(oldAdministrators[i]);
                    i--;
                }
            }

            // Only the added ids reach the directory; kept entries are reused as they are, without
            // being looked up again.
            List<User> newRAdministrator = GetAdministratorsInformation(actualList.ToArray(), securityModel, distinguishedNames);

            ArrayList mUserList = new ArrayList();
            mUserList.AddRange(newRAdministrator);
            mUserList.AddRange(oldAdministrators);

            return mUserList;

        }

        /// <summary>
        /// Same diff as GetUpdatedUsers but over GmsaUser entries, resolved through the gMSA
        /// lookup; the caller's ArrayList is also modified in place.
        /// </summary>
        public ArrayList GetUpdatedGmsaUsers(SecurityModel securityModel, ArrayList oldAdministrators, string[] newAdminitratorList, IDictionary<string, string> distinguishedNames = null)
        {
            List<string> actualList = new List<string>();
            //first identify the users which are not in the old list yet
            for (int i = 0; i < newAdminitratorList.Count(); i++)
            {
                bool alreadyStored = false;
                for (int j = 0; j < oldAdministrators.Count; j++)
                {
                    if (MatchesAccount(newAdminitratorList[i], (oldAdministrators[j] as GmsaUser).Id, (oldAdministrators[j] as GmsaUser).DN, distinguishedNames))
                    {
                        alreadyStored = true;
                        break;
                    }
                }
                if (!alreadyStored)
                    actualList.Add(newAdminitratorList[i]);
            }

            //next remove the ones which has been removed form admininstrator's list.
            for (int i = 0; i < oldAdministrators.Count; i++)
            {
                bool stillListed = false;
                for (int j = 0; j < newAdminitratorList.Count(); j++)
                {
                    if (MatchesAccount(newAdminitratorList[j], (oldAdministrators[i] as GmsaUser).Id, (oldAdministrators[i] as GmsaUser).DN, distinguishedNames))
                    {
                        stillListed = true;
                        break;
                    }
                }
                if (!stillListed)
                {
                    oldAdministrators.Remove(oldAdministrators[i]);
                    i--;
                }
            }

            List<GmsaUser> newRAdministrator = GetAdministratorsInformationGmsaUsers(actualList.ToArray(), securityModel, distinguishedNames);

            ArrayList mUserList = new ArrayList();
            mUserList.AddRange(newRAdministrator);
            mUserList.AddRange(oldAdministrators);

            return mUserList;

        }

        /// <summary>
        /// Array overload of GetUpdatedUsers. Removals rebuild a new local array, so the caller's
        /// array is left untouched while the result still contains new users followed by the kept
        /// ones.
        /// </summary>
        public ArrayList GetUpdatedUsers(SecurityModel securityModel, User[] oldAdministrators, string[] newAdminitratorList, IDictionary<string, string> distinguishedNames = null)
        {
            List<string> actualList = new List<string>();
            //first identify the users which are not in the old list yet
            for (int i = 0; i < newAdminitratorList.Count(); i++)
            {
                bool alreadyStored = false;
                for (int j = 0; j < oldAdministrators.Length; j++)
                {
                    if (MatchesAccount(newAdminitratorList[i], oldAdministrators[j].Id, oldAdministrators[j].DN, distinguishedNames))
                    {
                        alreadyStored = true;
                        break;
                    }
                }
                if (!alreadyStored)
                    actualList.Add(newAdminitratorList[i]);
            }

            //next remove the ones which has been removed form admininstrator's list.
            for (int i = 0; i < oldAdministrators.Length; i++)
            {
                bool stillListed = false;
                for (int j = 0; j < newAdminitratorList.Count(); j++)
                {
                    if (MatchesAccount(newAdminitratorList[j], oldAdministrators[i].Id, oldAdministrators[i].DN, distinguishedNames))
                    {
                        stillListed = true;
                        break;
                    }
                }
                if (!stillListed)
                {
                    // Arrays cannot shrink, so a copy without index i replaces the local reference
                    // and i is stepped back to recheck the shifted element.
                    var remainingAdministrators = oldAdministrators.ToList();
                    remainingAdministrators.RemoveAt(i);
                    oldAdministrators = remainingAdministrators.ToArray();
                    i--;
                }
            }

            List<User> newRAdministrator = GetAdministratorsInformation(actualList.ToArray(), securityModel, distinguishedNames);

            ArrayList mUserList = new ArrayList();
            mUserList.AddRange(newRAdministrator);
            mUserList.AddRange(oldAdministrators);

            return mUserList;

        }

        /// <summary>
        /// Group version of the array diff; added ids are resolved through
        /// GetAdministratorsInformationGroup.
        /// </summary>
        public ArrayList GetUpdatedGroups(SecurityModel securityModel, Group[] oldAdministrators, string[] newAdminitratorList, IDictionary<string, string> distinguishedNames = null)
        {
            List<string> actualList = new List<string>();
            //first identify the groups which are not in the old list yet
            for (int i = 0; i < newAdminitratorList.Count(); i++)
            {
                bool alreadyStored = false;
                for (int j = 0; j < oldAdministrators.Length; j++)
                {
                    if (MatchesAccount(newAdminitratorList[i], oldAdministrators[j].Id, oldAdministrators[j].DN, distinguishedNames))
                    {
                        alreadyStored = true;
                        break;
                    }
                }
                if (!alreadyStored)
                    actualList.Add(newAdminitratorList[i]);
            }

            //next remove the ones which has been removed form admininstrator's list.
            for (int i = 0; i < oldAdministrators.Length; i++)
            {
                bool stillListed = false;
                for (int j = 0; j < newAdminitratorList.Count(); j++)
                {
                    if (MatchesAccount(newAdminitratorList[j], oldAdministrators[i].Id, oldAdministrators[i].DN, distinguishedNames))
                    {
                        stillListed = true;
                        break;
                    }
                }
                if (!stillListed)
                {
                    var remainingAdministrators = oldAdministrators.ToList();
                    remainingAdministrators.RemoveAt(i);
                    oldAdministrators = remainingAdministrators.ToArray();
                    i--;
                }
            }

            List<Group> newRAdministrator = GetAdministratorsInformationGroup(actualList.ToArray(), securityModel, distinguishedNames);

            ArrayList mUserList = new ArrayList();
            mUserList.AddRange(newRAdministrator);
            mUserList.AddRange(oldAdministrators);

            return mUserList;

        }

        /// <summary>
        /// Ids compare case-insensitively. When they match, a non-blank DN supplied for the id must
        /// also equal the stored DN, ignoring case. Example: "Admin" with a supplied DN "CN=X"
        /// matches a stored "admin" with DN "cn=x" but not one with DN "CN=Y". The key lookup in
        /// distinguishedNames uses that dictionary's own comparer.
        /// </summary>
        private static bool MatchesAccount(string id, string oldId, string oldDn, IDictionary<string, string> distinguishedNames)
        {
            if (!string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return distinguishedNames == null || !distinguishedNames.TryGetValue(id, out var dn) || string.IsNullOrWhiteSpace(dn) || string.Equals(dn, oldDn, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up each id one at a time and stops on the first problem by throwing, so a partial
        /// list is never returned. If a DN is known for the id and a resolver is set, the lookup
        /// goes to the helper the resolver returns for that DN and is scoped to that DN. Otherwise
        /// this helper and its search base are used. A result counts only if exactly one account
        /// comes back and, when a DN was given, that account's DN equals it ignoring case.
        /// </summary>
        private List<T> ResolveAccounts<T>(string[] ids, IDictionary<string, string> distinguishedNames, Func<ISecurityProvider, UserInfo, string[], string, List<T>> lookup, Func<T, string> getDn)
        {
            var accounts = new List<T>();
            foreach (var id in ids)
            {
                string dn = null;
                // A null dictionary or a missing key leaves dn null, which selects this helper and
                // its search base.
                distinguishedNames?.TryGetValue(id, out dn);
                var helper = string.IsNullOrWhiteSpace(dn) ? null : DirectoryResolver?.Invoke(dn);
                // Covers a null resolver and a resolver that returns null for the DN.
                helper ??= this;
                if (!helper.IsConnected)
                {
                    throw new InvalidOperationException("Verify the Search Base before saving the selected accounts.");
                }
                var resolved = lookup(helper.securityProvider, helper.userInformation, new[] { id }, string.IsNullOrWhiteSpace(dn) ? helper.searchBase : dn);
                if (resolved == null || resolved.Count != 1 ||
                    (!string.IsNullOrWhiteSpace(dn) && !string.Equals(getDn(resolved[0]), dn, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("Unable to resolve the selected account: " + id);
                }
                accounts.Add(resolved[0]);
            }
            return accounts;
        }

        /// <summary>
        /// Factory over the constructor in which throwError defaults to false, so connection
        /// failures leave IsConnected false instead of throwing.
        /// </summary>
        public static SecurityHelper GetSecurityHelper(string domainController, string port, string secondaryDomainController, string secondaryPort, UserInfo userInfo, string searchBase, bool throwError = false, Microsoft.Extensions.Logging.ILogger logger = null)
        {
            return new SecurityHelper(domainController, port, secondaryDomainController, secondaryPort, userInfo, searchBase,throwError,logger);
        }

    }
}
