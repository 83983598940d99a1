/*
 * Declares the values the cache security cmdlet reads: the cache name, the server and port whose
 * stored configuration is fetched, four operation switches, the primary and secondary LDAP hosts
 * and ports, and the user to add or remove. Each property carries a PowerShell Parameter attribute
 * and an Argument attribute, so values arrive either from the cmdlet runtime or from
 * InitializeCommandLinePrameters, which parses raw switches into the same properties. Several
 * operation switches may be set together, and ConfigureCacheSecurity then runs enable, disable,
 * add and remove in that order.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameter set for Add-CacheSecurity; the cache, server and port shown here select the node
    /// whose stored configuration is read, changed and pushed back.
    /// </summary>
    public class ConfigureCacheSecurityParameters : UpdateSecurityParametersBase
    {
        private string _cacheId = string.Empty;

        /// <summary>
        /// Mandatory and positional, so the cache name can be piped in or given first; every task
        /// rejects an empty name before contacting a server.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the target cache to enable security.")]
        [Argument("", "")]
        public string Name
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// Starts empty, and the enable and disable tasks stop with an error while it stays empty,
        /// so a server has to be supplied.
        /// </summary>
        private string _server = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = " Specifies a server name where the NCache service is running and a cache with the specified cache-name is registered.The default is the local machine.")]
        [Argument("/s", "/server", "-s", "--server")]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Callers that set this to zero get 8250 back from the enable and disable tasks before
        /// they connect.
        /// </summary>
        private int _port = 8250;

        /// <summary>
        /// Only the enable and disable tasks turn zero into 8250; the cluster check that runs first
        /// and the add and remove paths connect with the value as given.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port if the server channel is not using the default port.")]
        [Argument("/ps", "/port", "-ps", "--port")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        private string _userName = string.Empty;

        private string _nodeUserName = string.Empty;

        /// <summary>
        /// The trailing false in each Argument attribute gives the switch its default; with all
        /// four switches off, ConfigureCacheSecurity reports missing arguments and runs no task.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Enables security on the cache; at least one user has to be added first with -AddUser.")]
        [Argument("/e", "/enable-security", "-e", "--enable-security", false)]
        public SwitchParameter EnableSecurity { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Disables security on the cache.")]
        [Argument("/d", "/disable-security", "-d", "--disable-security", false)]
        public SwitchParameter DisableSecurity { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Adds the user given with -NewUser to the cache's users.")]
        [Argument("/a", "/add-user", "-a", "--add-user", false)]
        public SwitchParameter AddUser { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Removes the user given with -DeleteUser from the cache's users.")]
        [Argument("/r", "/remove-user", "-r", "--remove-user", false)]
        public SwitchParameter RemoveUser { get; set; }

        /// <summary>
        /// Every task stops with an error while this is empty; enabling writes it and
        /// DomainControllerPort into the stored configuration, and disabling clears the stored
        /// name.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the host of the LDAP server that signs the users in.")]
        [Argument("/dc", "/domain-controller", "-dc", "--domain-controller")]
        public string DomainController { get; set; } = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port of the LDAP server.")]
        [Argument("/dp", "/domain-controller-port", "-dp", "--domain-controller-port")]
        public int DomainControllerPort { get; set; } = 389;

        /// <summary>
        /// When empty, enabling clears any stored secondary host name; when set, adding a user may
        /// report a successful check through this server instead of the primary.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the host of a secondary LDAP server.")]
        [Argument("/sdc", "/secondary-ldap", "-sdc", "--secondary-ldap")]
        public string SecondaryLdap { get; set; } = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port of the secondary LDAP server.")]
        [Argument("/sdp", "/secondary-ldap-port", "-sdp", "--secondary-ldap-port")]
        public int SecondaryLdapPort { get; set; } = 389;

        /// <summary>
        /// Read through Length without a null check; when empty, the add operation stops with an
        /// error before any server is contacted.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the user to add.")]
        [Argument("/nu", "/new-user", "-nu", "--new-user")]
        public string NewUser { get; set; } = string.Empty;

        /// <summary>
        /// Stored beside the user name in the cache's user list and also passed to the directory
        /// check of the new user.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the distinguished name of the user to add.")]
        [Argument("/nd", "/new-user-dn", "-nd", "--new-user-dn")]
        public string NewUserDN { get; set; } = string.Empty;

        /// <summary>
        /// Used only for the directory check of the new user and never written into the cache
        /// configuration.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the password of the user to add.")]
        [Argument("/np", "/new-user-password", "-np", "--new-user-password")]
        public string NewUserPassword { get; set; } = string.Empty;

        /// <summary>
        /// Compared with the stored user Ids by exact, case-sensitive string equality; a name that
        /// matches no Id ends the remove operation with an error and leaves the list unchanged.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the user to remove.")]
        [Argument("/du", "/delete-user", "-du", "--delete-user")]
        public string DeleteUser { get; set; } = string.Empty;


    }
}
