/*
 * Declares checks of whether a principal may act under a named rule, on a node, or with an
 * operation code on a cache.
 */
using System.Security.Principal;

namespace Alachisoft.NCache.Security
{
    public interface IAuthorizationProvider
    {
        bool Authorize(IPrincipal principal, string ruleName);

        bool AuthorizeNode(IPrincipal principal, string context);

        bool AuthorizeAPI(IPrincipal principal, OperationCode context, string cacheId);
    }

    public enum OperationCode
    {
    }
}
