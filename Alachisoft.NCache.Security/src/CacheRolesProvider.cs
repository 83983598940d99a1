/*
 * Turns an identity into a CachePrincipal after validating it. Roles come from
 * CollectAllUserRoles, which returns null, so the resulting principal's IsInRole answers false for
 * every role.
 */
using System;
using System.Security.Principal ;
using System.Collections.Specialized;
using Alachisoft.NCache.Security.Authentication;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Security.AuthorizationHelper;
using Alachisoft.NCache.Common.Logger;
using System.DirectoryServices.Protocols;

using DirectoryServices = System.DirectoryServices.Protocols;
using LdapForNet;
using static LdapForNet.Native.Native;
using DirectoryEntry = LdapForNet.LdapEntry;

namespace Alachisoft.NCache.Security
{
    public class CacheRolesProvider : IRolesProvider
    {
        #region IRolesProvider Members

        public IPrincipal GetRoles(IIdentity userIdentity)
        {
            ValidateParameters(userIdentity);
            StringCollection roles = CollectAllUserRoles(userIdentity);
            return new CachePrincipal(userIdentity, roles);
        }
            

        #endregion

        #region Protected/Private Method
        /// <summary>
        /// CachePrincipal.IsInRole lower-cases the requested role before searching, so names
        /// returned here only match when they are lower case.
        /// </summary>
        protected StringCollection CollectAllUserRoles(IIdentity userIdentity)
        {
            return null;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null identity and ArgumentException for an empty
        /// Name, so GetRoles never builds a principal around either.
        /// </summary>
        protected void ValidateParameters(IIdentity userIdentity)
        {
            // Validate user identity if it is not null.
            if (userIdentity == null)
                throw new System.ArgumentNullException("The provided IIdentity object is null.");
            if (userIdentity.Name.Length == 0)
                throw new System.ArgumentException("The provided IIdentity object is incomplete or invalid.");
        }
        #endregion
    }
}
