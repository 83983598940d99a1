using System;
using System.Text;

namespace Alachisoft.NCache.Security
{
    /// <summary>
    /// Class to hold the name and password.
    /// </summary>
    public class NamePasswordCredential
    {

        private string name;
        private byte[] password;

        string _ldapPath;
        int _port;

        string _secondaryLdapPath;
        int _secondaryPort;
        string _userDN;

        public NamePasswordCredential(String name, byte[] password, string domainController)
        {
            if (name == null || name.Length == 0)
            {
                throw new ArgumentNullException("name");
            }
            if (password == null)
            {
                this.password = Encoding.Unicode.GetBytes(string.Empty);
            }
            else
            {
                this.password = password;
            }

            this.name = name;
            if (domainController != null)
            {
                _ldapPath = domainController;
            }
        }

        public NamePasswordCredential(string name, string password, string domainController, int port, string secondaryDomainController, int secondaryPort, string userDN)
        {
            if (name == null || name.Length == 0)
            {
                throw new ArgumentNullException("name");
            }
            if (password == null)
            {
                password = string.Empty;
            }
            this.name = name;
            this.password = Encoding.Unicode.GetBytes(password);
            if (domainController != null)
            {
                _ldapPath = domainController;
            }
            _port = port;

            if (secondaryDomainController != null)
            {
                _secondaryLdapPath = secondaryDomainController;
            }
            _secondaryPort = secondaryPort;
            _userDN = userDN;
        }

        /// <summary>
        /// Gets the name sub-authority user name from this NamePasswordCredential.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Gets the password information from this NamePasswordCredential.
        /// </summary>
        public byte[] PasswordBytes
        {
            get
            {
                return this.password;
            }
        }

        /// <summary>
        /// Gets the password information from this NamePasswordCredential.
        /// </summary>
        public string Password
        {
            get
            {
                return Encoding.Unicode.GetString(this.password);
            }
        }

        /// <summary>
        /// Gets the DomainController on which Security Provider Authenticate User.
        /// </summary>
        public string DomainController
        {
            get
            {
                return this._ldapPath;
            }
            set
            {
                this._ldapPath = value;
            }
        }
        /// <summary>
        /// Gets the Port of Primary Domain Controller on which Security Provider Authenticate User.
        /// </summary>
        public int Port
        {
            get
            {
                return this._port;
            }
            set
            {
                this._port = value;
            }
        }

        /// <summary>
        /// Gets the Secondary DomainController on which Security Provider Authenticate User.
        /// </summary>
        public string SecondaryDomainController
        {
            get
            {
                return this._secondaryLdapPath;
            }
            set
            {
                this._secondaryLdapPath = value;

            }
        }

        /// <summary>
        /// Gets the Port of Secondary Domain Controller on which Security Provider Authenticate User.
        /// </summary>
        public int SecondaryPort
        {
            get
            {
                return this._secondaryPort;
            }
            set
            {
                this._secondaryPort = value;
            }
        }

        public string UserDN
        {
            get
            {
                return this._userDN;
            }
            set
            {
                this._userDN = value;
            }
        }
    }
}
