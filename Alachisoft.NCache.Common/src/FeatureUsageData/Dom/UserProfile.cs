/*
 * Holds a user's first name, last name, email and company as an object that can be mapped to
 * configuration attributes and sent over the wire in compact form. Clone and the two serialization
 * methods each handle all four fields, so a new field must be added to all three or it will be
 * lost on copy or transfer.
 */
using System;
namespace Alachisoft.NCache.Common.FeatureUsageData.Dom
{
    [Serializable]
    public class UserProfile : ICloneable,
        Runtime.Serialization.ICompactSerializable
    {
        private string _firstName;
        private string _lastName;
        private string _email;
        private string _company;

        public UserProfile()
        {
        }

        [Configuration.ConfigurationAttribute("first-name")]
        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; }
        }

        [Configuration.ConfigurationAttribute("last-name")]
        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; }
        }

        [Configuration.ConfigurationAttribute("email")]
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        [Configuration.ConfigurationAttribute("company")]
        public string Company
        {
            get { return _company; }
            set { _company = value; }
        }

        /// <summary>
        /// Makes a new profile with the same four values; since strings are immutable, changes to
        /// either object afterwards do not affect the other.
        /// </summary>
        public object Clone()
        {
            return new UserProfile()
            {
                Email = Email,
                FirstName = FirstName,
                LastName = LastName,
                Company =  Company
            };
        }

        /// <summary>
        /// Deserializes state of <see cref="UserProfile"/>
        /// </summary>
        /// <param name="reader"><see cref="CompactReader"/> containing serialized state</param>
        public void Deserialize(Runtime.Serialization.IO.CompactReader reader)
        {
            // Fields are read in the same order Serialize writes them: first name, last name,
            // email, company. Each value is cast with "as string", so a value that is not a string
            // becomes null instead of throwing.
            _firstName = reader.ReadObject() as string;
            _lastName = reader.ReadObject() as string;
            _email = reader.ReadObject() as string;
            _company = reader.ReadObject() as string;
        }

        /// <summary>
        /// Serializes state of <see cref="UserProfile"/>
        /// </summary>
        /// <param name="writer"><see cref="CompactWriter"/> writer for serialization</param>
        public void Serialize(Runtime.Serialization.IO.CompactWriter writer)
        {
            // The write order here is the read order in Deserialize; swapping two lines on one
            // side only would put each value into the wrong field.
            writer.WriteObject(_firstName);
            writer.WriteObject(_lastName);
            writer.WriteObject(_email);
            writer.WriteObject(_company);
        }
    }
}
