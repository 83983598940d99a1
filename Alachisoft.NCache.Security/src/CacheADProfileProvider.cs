/*
 * An IProfileProvider that keeps no profiles: GetProfile returns null for every identity and
 * SetProfile discards what it is given.
 */
using System.Security.Principal;
using System.DirectoryServices ;
using Alachisoft.NCache.Security.Authentication ;
using Alachisoft.NCache.Common.Logger;
using System.DirectoryServices.Protocols;

using DirectoryServices = System.DirectoryServices.Protocols;
using LdapForNet;
using static LdapForNet.Native.Native;

using DirectoryEntry = LdapForNet.LdapEntry;
namespace Alachisoft.NCache.Security
{
    public class CacheADProfileProvider : IProfileProvider
    {
        public CacheADProfileProvider()
        {
         
        }

        #region ProfileProvider Members

        /// <summary>
        /// Callers must handle a null result, because no profile is ever looked up.
        /// </summary>
        public object GetProfile(System.Security.Principal.IIdentity identity)
        {
            return null;
        }

        public void SetProfile(System.Security.Principal.IIdentity identity, object profile)
        {          
        }

        #endregion
    }
}
