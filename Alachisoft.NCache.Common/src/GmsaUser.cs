/*
 * Holds a user's id and dn, which are set by the two-argument constructor or the configuration
 * attributes id and dn, and implements IAdmin over them.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    [Serializable]
    public class GmsaUser : ICompactSerializable, IAdmin
    {
        private string _id;
        private string _dn;

        /// <summary>
        /// Both fields stay null until they are set or filled by Deserialize.
        /// </summary>
        public GmsaUser()
        {
        }

        public GmsaUser(string id, string dn)
        {
            _id = id;
            _dn = dn;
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


        public void Deserialize(CompactReader reader)
        {
            // Both strings travel through WriteObject and ReadObject, so nulls survive the trip.
            // Reading must take id before dn, the order Serialize writes.
            _id = reader.ReadObject() as string;
            _dn = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_id);
            writer.WriteObject(_dn);
        }
    }
}
