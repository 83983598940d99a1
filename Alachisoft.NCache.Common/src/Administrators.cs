/*
 * Holds the admin users and groups bound from the "admin" and "group" configuration sections and
 * carries them through compact serialization. Serialize writes users then groups, and Deserialize
 * reads them back in that same order, so both methods must change together.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    [Serializable]
    public class Administrators : ICompactSerializable
    {
        private User[] _users = new User[0];
        private Group[] _groups = new Group[0];

        [ConfigurationSection("admin")]
        public User[] Users
        {
            get { return _users; }
            set { _users = value; }
        }

        [ConfigurationSection("group")]
        public Group[] Groups
        {
            get { return _groups; }
            set { _groups = value; }
        }


        public void Deserialize(CompactReader reader)
        {
            // A stored value that is not a User[] leaves the field null here, not the empty
            // default array.
            _users = reader.ReadObject() as User[];
            _groups = reader.ReadObject() as Group[];
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_users);
            writer.WriteObject(_groups);
        }
    }
}
