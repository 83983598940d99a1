/*
 * Declares what a directory-backed security provider offers the cache. That covers connection
 * settings with an optional secondary server, enumeration of users, GmsaUser accounts and groups,
 * credential checks, DN lookups and a cancellable account search. Several members return a failure
 * reason through an out parameter alongside their main result.
 */
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading;

using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Security
{
    public interface ISecurityProvider
    {
        string DomainController { get; }

        int Port { get; }

        /// <summary>
        /// Exposed read-only here; the interface offers no setter for it.
        /// </summary>
        bool UseSecondary { get; }

        bool IsInitialized { get; }
        
        /// <summary>
        /// The secondary host is optional, and its port defaults to 389, the standard LDAP port.
        /// The logger is supplied together with the connection settings.
        /// </summary>
        void Initialize(ILogger logger, string domainController, int port, string secondaryDomainController = null, int secondaryPort = 389);

        IPrincipal Principal { get; set; }

        bool EnableSwitchOverToSecondary { get; set; }

        List<User> GetAllDomainUsers(UserInfo adminUserInformation, string searchBase);

        List<GmsaUser> GetAllDomainGmsaUsers(UserInfo adminUserInformation, string searchBase);

        List<Group> GetAllDomainGroups(UserInfo adminUserInformation, string searchBase);

        /// <summary>
        /// Returns the verdict and also supplies a failure reason through the out parameter.
        /// </summary>
        bool VerifyUser(UserInfo userInformation, out string failureReason);

        /// <summary>
        /// isGroup is passed by ref, so an implementation can both read it and change it for the
        /// caller.
        /// </summary>
        bool VerifyUser(UserInfo userInformation, string newUserDn, string newUserName, ref bool isGroup);

        bool VerifyGmsaUser(UserInfo userInformation, string newUserDn, string newUserName);

        IIdentity GetCacheIdentityOfUser(UserInfo adminUserInformation, out string failureReason);

        string GetDomainName(UserInfo userInformation, string searchBase);

        List<User> GetUserDNs(string[] userIds, UserInfo adminUserInformation, string searchBase);

        List<GmsaUser> GetGmsaUserDNs(string[] userIds, UserInfo adminUserInformation, string searchBase);

        List<Group> GetGroupDNs(string[] groupIds, UserInfo adminUserInformation, string searchBase);

        bool VerifyConnection(UserInfo userInformation);

        bool VerifyDomain();

        /// <summary>
        /// Takes a plain user name and password rather than a UserInfo. It returns a Group and
        /// reports a failure reason through the out parameter.
        /// </summary>
        Group AuthorizeUserUsingGroups(string userName, string pass, Group[] groups, out string failureReason);

        string GetDNOfUser(string adminUserId, string adminPass, string userName, string searchBase);

        /// <summary>
        /// The CancellationToken lets the caller stop a long search, and includeGmsa is passed
        /// alongside the search term.
        /// </summary>
        DirectoryAccountSearchResult SearchDirectoryAccounts(UserInfo credentials, string searchBase, string term, bool includeGmsa, CancellationToken cancellationToken);

    }
}
