/*
 * Gathers the directory settings for a command that enables security: the node admin's name and
 * distinguished name, primary and secondary domain controllers with their ports, and an optional
 * directory browsing account. The browsing account comes in two shapes. PowerShell callers give a
 * PSCredential, while command-line callers give a separate user id and password. Nothing here
 * links the two forms. Both controller ports default to 389, the standard LDAP port.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class EnableNCacheSecurityParameter : ToggleSecurityParametersBase
    {
        /// <summary>
        /// Empty until bound, and the primary controller is mandatory for PowerShell callers while
        /// the secondary one is not.
        /// </summary>
        private string _domainController = string.Empty;
        private string _nodeAdminName = string.Empty;
        private int _domainControllerPort = 389;
        /// <summary>
        /// These two fields have no initializer, so they stay null, not empty, when their
        /// command-line options are omitted.
        /// </summary>
        private string _directoryBrowsingUserId;
        private string _directoryBrowsingPassword;

        /// <summary>
        /// The secondary controller is optional, and it stays an empty string when none is given
        /// while its port still defaults to 389.
        /// </summary>
        private string _secondaryDomainController = string.Empty;
        private int _secondaryControllerPort = 389;

        /// <summary>
        /// The username or name of the user or group to be designated as Node Admin for NCache management operations.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "The username or name of the user or group to be designated as Node Admin for NCache management operations.")]
        [CLIArgument("nan", "node-admin-name", "The username or name of the user or group to be designated as Node Admin for NCache management operations.")]
        public string NodeAdminName
        {
            // Stored verbatim, and no code here compares it with NodeAdminDN.
            get { return _nodeAdminName; }
            set { _nodeAdminName = value; }
        }

        /// <summary>
        /// The Active Directory Distinguished Name (DN) of the entity designated as Node Admin (user or group), e.g. "CN=ncache-admins,OU=Groups,DC=corp,DC=example,DC=com".
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "The full Distinguished Name of the Node Admin user or group, e.g. `CN=ncache-admins,OU=Groups,DC=corp,DC=example,DC=com`.")]
        [CLIArgument("nadn", "nadn", "The full Distinguished Name of the Node Admin user or group, e.g. `CN=ncache-admins,OU=Groups,DC=corp,DC=example,DC=com`.")]
        public string NodeAdminDN { get; set; }

       

        /// <summary>
        /// Hostname of Domain-controller/LDAP server
        /// </summary>
        [Alias("PrimaryLDAP")]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the IP address or name of the server on which the domain controller is hosted.")]
        [CLIArgument("dc", "domain-controller", "Specifies the IP address or name of the server on which the domain controller is hosted.")]
        public string DomainController
        {
            // Holds a host name or IP address as a plain string, with no resolution or format
            // check, and the alias PrimaryLDAP binds to it as well.
            get { return _domainController; }
            set { _domainController = value; }
        }

        /// <summary>
        /// Hostname of Secondary Domain-controller/LDAP server
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the IP address or name of the server on which the secondary domain controller is hosted.")]
        [CLIArgument("sdc", "secondary-domain-controller", "Specifies the IP address or name of the server on which the secondary domain controller is hosted.")]
        public string SecondaryDomainController
        {
            get { return _secondaryDomainController; }
            set { _secondaryDomainController = value; }
        }

        /// <summary>
        /// Port on which Domain-controller/ LDAP server is running.
        /// </summary>
        [Alias("PrimaryLDAPPort")]
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which the domain controller is listening. The default port is 389.")]
        [CLIArgument("dcp", "domain-controller-port", "Specifies the port on which the domain controller is listening. The default port is 389.")]
        public int DomainControllerPort
        {
            // Any int is stored, and 389 remains only when the option is not supplied. The alias
            // PrimaryLDAPPort also binds here.
            get { return _domainControllerPort; }
            set { _domainControllerPort = value; }
        }

        /// <summary>
        /// Port on which Secondary Domain-controller/ LDAP server is running.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which the secondary domain controller is listening. The default port is 389.")]
        [CLIArgument("sdcp", "secondary-domain-controller-port", "Specifies the port on which the secondary domain controller is listening. The default port is 389.")]
        public int SecondaryDomainControllerPort
        {
            // Independent of the primary port, so changing one never changes the other.
            get { return _secondaryControllerPort; }
            set { _secondaryControllerPort = value; }
        }

        /// <summary>
        /// The Credential attribute lets a user name string be turned into a credential prompt
        /// during PowerShell binding. With no CLIArgument on it, command-line callers give the user
        /// id and password below instead.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Credentials of an account used to browse the directory and validate the Node Admin. Only required when the machine admin account cannot query the directory itself.")]
        [ValidateNotNullOrEmpty]
        [Credential]
        public PSCredential DirectoryBrowsingCredential { get; set; }

        /// <summary>
        /// This has only a CLIArgument and no Parameter attribute, so PowerShell does not expose it
        /// as a cmdlet parameter. It is the command-line counterpart of the credential's user name.
        /// </summary>
        [CLIArgument("dbuid", "directory-browsing-user-id", "Specifies the user-id of an account used to browse the directory and validate the Node Admin. Only required when the machine admin account cannot query the directory itself.", null, false)]
        public string DirectoryBrowsingUserId
        {
            get { return _directoryBrowsingUserId; }
            set { _directoryBrowsingUserId = value; }
        }

        /// <summary>
        /// Held as a plain string, unlike the PSCredential form, whose password is a SecureString.
        /// </summary>
        [CLIArgument("dbp", "directory-browsing-password", "Specifies the password of an LDAP user with administrative rights on the given server. This is used for authentication and authorization to perform the operation.", null, false)]
        public string DirectoryBrowsingPassword
        {
            get { return _directoryBrowsingPassword; }
            set { _directoryBrowsingPassword = value; }
        }
    }
}
