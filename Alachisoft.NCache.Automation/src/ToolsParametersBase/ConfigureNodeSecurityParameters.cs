/*
 * Declares the parameters for configuring security on a client node: which node and port to reach,
 * four operation switches, the administrator who performs the change, the primary and secondary
 * LDAP hosts and ports, and the user to add or remove. Each property carries both a PowerShell
 * Parameter attribute and an Argument attribute, so the same values can be bound by the cmdlet
 * runtime or filled from raw command-line switches. Strings start empty, the service port at 8250
 * and both LDAP ports at 389, so an omitted switch leaves those defaults in place.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameter set for configuring security on a client node rather than on a cache.
    /// </summary>
    public class ConfigureNodeSecurityParameters : UpdateSecurityParametersBase
    {
        /// <summary>
        /// Starts empty rather than null, so when no node is given a plain comparison with
        /// string.Empty and IsNullOrEmpty both report it as missing.
        /// </summary>
        private string _nodeName = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the client node where security is to be configured.")]
        [Argument("/n", "/node-name", "-n", "--node-name")]
        public string NodeName
        {
            get { return _nodeName; }
            set { _nodeName = value; }
        }

        /// <summary>
        /// Unlike the cache parameter set, this port takes the short switch "/p" rather than "/ps".
        /// </summary>
        private int _port = 8250;

        /// <summary>
        /// The default of 8250 is the same as the port default in the cache parameter set.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port if the server channel is not using the default port.")]
        [Argument("/p", "/port", "-p", "--port")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        private bool _writeToServiceConfig;

        /// <summary>
        /// A switch: given alone on the command line it turns on, and the Argument attribute
        /// defaults it to false.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies whether to write to service configurations.")]
        [Argument("/w", "/writetoservice", "-w", "--writetoservice", false)]
        public SwitchParameter WriteToServiceConfig
        {
            // The bool field converts to and from SwitchParameter implicitly, so the property
            // reports IsPresent exactly as the field holds it.
            get { return _writeToServiceConfig; }
            set { _writeToServiceConfig = value; }
        }

        private string _cacheId = "";

        private string _admin = string.Empty;

        /// <summary>
        /// The four operation switches use the same short and long spellings as the cache parameter
        /// set, and each defaults to false through its Argument attribute.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Enables security on the node; at least one administrator has to be added first with -AddUser.")]
        [Argument("/e", "/enable-security", "-e", "--enable-security", false)]
        public SwitchParameter EnableSecurity { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Disables security on the node.")]
        [Argument("/d", "/disable-security", "-d", "--disable-security", false)]
        public SwitchParameter DisableSecurity { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Adds the user given with -NewUser to the node's administrators.")]
        [Argument("/a", "/add-user", "-a", "--add-user", false)]
        public SwitchParameter AddUser { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Removes the user given with -DeleteUser from the node's administrators.")]
        [Argument("/r", "/remove-user", "-r", "--remove-user", false)]
        public SwitchParameter RemoveUser { get; set; }

        /// <summary>
        /// Names the administrator who performs the change, kept apart from NewUser, which names
        /// the account being added; both start empty.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies a node administrator who performs this operation.")]
        [Argument("/u", "/admin-user", "-u", "--admin-user")]
        public string AdminUserID { get; set; } = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the password of the node administrator.")]
        [Argument("/pw", "/admin-password", "-pw", "--admin-password")]
        public string AdminPassword { get; set; } = string.Empty;

        /// <summary>
        /// The primary and secondary hosts each have their own port property, so a secondary server
        /// on another port needs both -SecondaryLdap and -SecondaryLdapPort.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the host of the LDAP server that signs the users in.")]
        [Argument("/dc", "/domain-controller", "-dc", "--domain-controller")]
        public string DomainController { get; set; } = string.Empty;

        /// <summary>
        /// 389 is the standard LDAP port; a directory reached on any other port, such as LDAPS on
        /// 636, needs this value set.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port of the LDAP server.")]
        [Argument("/dp", "/domain-controller-port", "-dp", "--domain-controller-port")]
        public int DomainControllerPort { get; set; } = 389;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the host of a secondary LDAP server.")]
        [Argument("/sdc", "/secondary-ldap", "-sdc", "--secondary-ldap")]
        public string SecondaryLdap { get; set; } = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port of the secondary LDAP server.")]
        [Argument("/sdp", "/secondary-ldap-port", "-sdp", "--secondary-ldap-port")]
        public int SecondaryLdapPort { get; set; } = 389;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the user to add.")]
        [Argument("/nu", "/new-user", "-nu", "--new-user")]
        public string NewUser { get; set; } = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the distinguished name of the user to add.")]
        [Argument("/nd", "/new-user-dn", "-nd", "--new-user-dn")]
        public string NewUserDN { get; set; } = string.Empty;

        /// <summary>
        /// Together with NewUser and NewUserDN this describes the account to add, while DeleteUser
        /// names the account to remove on its own.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the password of the user to add.")]
        [Argument("/np", "/new-user-password", "-np", "--new-user-password")]
        public string NewUserPassword { get; set; } = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the user to remove.")]
        [Argument("/du", "/delete-user", "-du", "--delete-user")]
        public string DeleteUser { get; set; } = string.Empty;

    }
}
