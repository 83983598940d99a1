/*
 * Declares a lookup from a user identity to a principal whose roles can be checked.
 */
using System.Security.Principal;

namespace Alachisoft.NCache.Security.AuthorizationHelper
{
    public interface IRolesProvider
    {
        IPrincipal GetRoles(IIdentity userIdentity);
    }
}
