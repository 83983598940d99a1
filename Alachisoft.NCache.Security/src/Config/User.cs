/*
 * Pairs an account's short id with its directory distinguished name, bound to the id and dn
 * attributes of a configuration element. Clone and compact serialization copy both strings.
 */
using System;

using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Security.Config
{
    [Serializable]
    public class User : ICloneable, ICompactSerializable
    {
        private string _id;
        private string _dn;


        public User()
        { 
        
        }

        /// <summary>
        /// Directory searches create Users this way, passing the account id and the
        /// distinguishedName they found.
        /// </summary>
        public User(string userId, string userDN)
        {
            _id = userId;
            _dn = userDN;
        }


        [ConfigurationAttribute("id")]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [ConfigurationAttribute("dn")]
        public string DN
        {
            get { return _dn; }
            set { _dn = value; }
        }

        #region ICloneable Members

        /// <summary>
        /// Strings are immutable, so copying the references gives a copy that is independent of
        /// this instance.
        /// </summary>
        public object Clone()
        {
            User user = new User();
            user.Id = this.Id;
            user.DN = this.DN;

            return user;
        }

        #endregion

        #region ICompactSerializable Members

        /// <summary>
        /// Reads the id and then the dn, matching the write order in Serialize. A null or
        /// non-string value yields null.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            _id = reader.ReadObject() as string;
            _dn = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_id);
            writer.WriteObject(_dn);
        }

        #endregion
    }
}
