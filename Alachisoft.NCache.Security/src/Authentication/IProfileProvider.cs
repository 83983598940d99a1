/*
 * Declares reading and storing a profile object for a given identity.
 */
using System.Security.Principal;

namespace Alachisoft.NCache.Security.Authentication
{
    public interface IProfileProvider
    {
        object GetProfile(IIdentity identity);

        void SetProfile(IIdentity identity, object profile);
    }
}
