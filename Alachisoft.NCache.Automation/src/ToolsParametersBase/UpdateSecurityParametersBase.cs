/*
 * Binds the values for cmdlets that grant or revoke management or cache access: who, at what
 * level, on which caches and nodes, and with whose credentials. UserOrGroupName, AccessLevel,
 * CacheName and the credential are auto-properties that stay null when omitted. Server and Port
 * are backed by fields with defaults. No parameter is marked mandatory, so any check that a value
 * is present falls to the cmdlet.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters shared by the cmdlets that change who may manage a node or use a cache: the user or
    /// group, whether it is a node administrator or a cache user, the caches, the nodes and their
    /// management port, and the credentials of a node administrator.
    /// </summary>
    public class UpdateSecurityParametersBase : ParameterBase
    {
        private string _server = string.Empty;
        /// <summary>
        /// The default is read from CacheConfigManager.NCacheTcpPort when the instance is created,
        /// and a bound Port overrides it.
        /// </summary>
        private int _port = CacheConfigManager.NCacheTcpPort;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the user or group.")]
        [CLIArgument("ug", "user-or-group-name", "Specifies the name of the user or group.")]
        public string UserOrGroupName { get; set; }

        /// <summary>
        /// The type is nullable so that an omitted level stays null instead of defaulting to zero.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies whether the user or group is a node administrator (Admin) or a user of the given caches (Cache).")]
        [CLIArgument("al", "access-level", "Specifies whether the user or group is a node administrator (Admin) or a user of the given caches (Cache).")]
        public AccessLevelSecurity? AccessLevel { get; set; }

        /// <summary>
        /// This is one comma-separated string, for example "c1,c2" for two caches; nothing here
        /// splits it.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies one or more comma separated caches, for the Cache access level.")]
        [CLIArgument("c", "cache-name", "Specifies one or more comma separated caches, for the Cache access level.")]
        public string CacheName { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies one or more comma separated servers where the NCache service is running.")]
        [CLIArgument("s", "server", "Specifies one or more comma separated servers where the NCache service is running.")]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which the NCache service is listening. The default is the management port of the service's settings.")]
        [CLIArgument("p", "port", "Specifies the port on which the NCache service is listening. The default is the management port of the service's settings.")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// The Credential attribute lets PowerShell prompt for a password when only a user name is
        /// given.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the credentials of a node administrator, checked by the server before security is changed.")]
        [Credential]
        public PSCredential NodeAdminCredentials { get; set; }
    }
}
