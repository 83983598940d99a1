/*
 * Holds a user's credentials and directory connection settings, with both ports starting at "389",
 * and gives the user name and password in encrypted form through EncryptionUtil. UpdateCredentials
 * swaps in a new login pair. Serialize and Deserialize carry all eleven string fields through the
 * compact serializer as one positional sequence, so each method depends on the other's order.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    [Serializable]
    public class SecurityModel : ICompactSerializable
    {
        private string _username;
        private string _password;

        public string UserName
        {
            get { return _username; }
            set { _username = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// The encrypted form is computed on every read from the current plain value. Null stays
        /// null.
        /// </summary>
        public byte[] EncryptedUserName => _username == null ? null : EncryptionUtil.Encrypt(_username);

        public byte[] EncryptedPassword => _password == null ? null : EncryptionUtil.Encrypt(_password);

        private string _port = "389";
        /// <summary>
        /// A null value resets the port to "389". Any other value, including empty, is stored as
        /// given.
        /// </summary>
        public string Port
        {
            get { return _port; }
            set { _port = value == null ? "389" : value; }
        }

        /// <summary>
        /// Follows the same null-to-"389" rule as Port.
        /// </summary>
        private string _secondaryPort = "389";
        public string SecondaryPort
        {
            get { return _secondaryPort; }
            set { _secondaryPort = value == null ? "389" : value; }
        }

        public string SearchBase { get; set; }

        public string ModifiedUserName { get; set; }

        public string OrganizationUnit { get; set; }

        public string DomainController { get; set; }

        public string SecondaryDomainController { get; set; }

        public string DistinguishedName { get; set; }

        public string ModifiedDistinguishedName { get; set; }

        /// <summary>
        /// ModifiedUserName follows the new user name. ModifiedDistinguishedName is left unchanged.
        /// </summary>
        public void UpdateCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
            ModifiedUserName = userName;
        }        

        /// <summary>The web manager keeps the signed-in model in its session in this form.</summary>
        public void Serialize(CompactWriter writer)
        {
            // Values are written by position with no names, so adding, removing or reordering a
            // field here needs the same change in Deserialize. Null values are written as they
            // are.
            foreach (string value in new[] { _username, _password, _port, _secondaryPort, SearchBase, ModifiedUserName, OrganizationUnit,
                DomainController, SecondaryDomainController, DistinguishedName, ModifiedDistinguishedName })
                writer.WriteObject(value);
        }

        public void Deserialize(CompactReader reader)
        {
            // Reads in exactly the order Serialize wrote, and any mismatch shifts every later
            // field. Assigning the backing fields directly skips the port setters, so a null port
            // read here stays null instead of becoming "389". Any value that is not a string
            // becomes null through the cast.
            _username = reader.ReadObject() as string;
            _password = reader.ReadObject() as string;
            _port = reader.ReadObject() as string;
            _secondaryPort = reader.ReadObject() as string;
            SearchBase = reader.ReadObject() as string;
            ModifiedUserName = reader.ReadObject() as string;
            OrganizationUnit = reader.ReadObject() as string;
            DomainController = reader.ReadObject() as string;
            SecondaryDomainController = reader.ReadObject() as string;
            DistinguishedName = reader.ReadObject() as string;
            ModifiedDistinguishedName = reader.ReadObject() as string;
        }
    }
}
