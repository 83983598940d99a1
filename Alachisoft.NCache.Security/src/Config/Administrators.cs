/*
 * Holds the configured administrator accounts as an array of User entries, bound to the admin
 * elements of the administrators configuration section. Cloning and compact serialization copy the
 * whole array.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Security.Config
{
    [Serializable]
    public class Administrators : ICompactSerializable, ICloneable
    {
        private User[] _users;

        public Administrators()
        {
            // Starts with an empty array, so a new instance never holds a null array until one is
            // assigned or deserialized.
            _users = new User[0];
        }

        [ConfigurationSection("admin")]
        public User[] Users
        {
            get { return _users; }
            set { _users = value; }
        }

        #region ICloneable Members

        public object Clone()
        {
            Administrators administrators = new Administrators();
            // Array.Clone copies the array but not the User objects inside it, so the copy shares
            // those objects with this instance.
            administrators.Users = this.Users != null ? this.Users.Clone() as User[] : null;

            return administrators;
        }

        #endregion

        #region ICompactSerializable Members

        public void Deserialize(CompactReader reader)
        {
            // A null or non-array object read from the stream leaves Users null.
            _users = reader.ReadObject() as User[];
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_users);
        }

        #endregion
    }
}
