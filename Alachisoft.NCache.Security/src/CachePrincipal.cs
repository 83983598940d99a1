using System;
using System.Linq;
using System.Security.Principal;
using System.Collections.Specialized;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Security
{
    [Serializable]
    public class CachePrincipal : IPrincipal, ICompactSerializable
    {
        /// <summary>
        /// The identity of the principal.
        /// </summary>
        private IIdentity identity = null;
        /// <summary>
        /// The roles associated with the user for the specified application.
        /// </summary>
        private StringCollection roles = null;

        /// <summary>
        /// Overloaded constructor. Allows initializing the identity and roles of the principal.
        /// </summary>
        /// <param name="id">Identity for this principal.</param>
        public CachePrincipal(IIdentity id, StringCollection rolesArray)
        {
            identity = id;
            roles = rolesArray; ;
        }

        #region	IPrincipal Members

        /// <summary>
        /// Checks whether the user is in a specfied role.
        /// </summary>
        /// <param name="role">Role name which is to be checked.</param>
        /// <returns>Returns true if the user is in the specified role or false otherwise.</returns>
        public bool IsInRole(string role)
        {
            if (roles == null) return false;

            if ( roles.Count == 0 ) return false;
            
            role = role.ToLower();
            return roles.Contains(role);
        }

        /// <summary>
        /// Identity of the current principal.
        /// </summary>
        public IIdentity Identity
        {
            get
            {
                return this.identity;
            }
            set { identity = value; }
        }

        #endregion

        #region ICompactSerializable Members

        public void Deserialize(CompactReader reader)
        {
            this.identity = (IIdentity)reader.ReadObject();
            this.roles = (StringCollection)reader.ReadObject();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(this.identity);
            writer.WriteObject(this.roles);
        }

        #endregion
    }
}
