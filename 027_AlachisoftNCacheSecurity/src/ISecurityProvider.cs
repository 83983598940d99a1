using System.Security.Principal;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Security.Config;

namespace Alachisoft.NCache.Security
{
    public interface ISecurityProvider
    {
        string DomainController { get; }

        int Port { get; }

        bool UseSecondary { get; }
        
        void Initialize(string domainController, int port, string secondaryDomainController = null, int secondaryPort = 389);

        IPrincipal Principal { get; set; }

        bool EnableSwitchOverToSecondary { get; set; }

        List<User> GetAllDomainUsers(UserInfo adminUserInformation, string searchBase);

        bool VerifyUser(UserInfo userInformation);

        IIdentity GetCacheIdentityOfUser(UserInfo adminUserInformation);

        string GetDomainName(UserInfo userInformation, string searchBase);

        List<User> GetUserDNs(string[] userIds, UserInfo adminUserInformation, string searchBase);

        bool VerifyConnection(UserInfo userInformation);

    }
}
