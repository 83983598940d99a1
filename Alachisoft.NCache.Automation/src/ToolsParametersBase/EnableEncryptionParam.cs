/*
 * Carries the inputs of a command that turns on cache data encryption: target server, management
 * port, key, provider and cache name. PowerShell binding and command-line parsing both set the
 * properties, which only store into fields. The key lives in a static field, so a later assignment
 * on any instance replaces the value every instance returns. The cache name, key and provider are
 * marked mandatory, while an omitted server and port fall back to the empty string and 9803.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class EnableEncryptionParam : ParameterBase
    {
        /// <summary>
        /// The key field is static, so its value is shared by every instance of
        /// this class in the process.
        /// </summary>
        private string _serverName = string.Empty;
        private static string _key = string.Empty;
        /// <summary>
        /// Declared nullable so that an unset provider reads as null rather than as an enum member,
        /// and it stays null until a value is bound.
        /// </summary>
        private EncryptionProviderType? _encryptionProvider;
        private string _cacheName = string.Empty;
        /// <summary>
        /// 9803 is returned when no port is given, which matches the help text.
        /// </summary>
        private int _managementPort = 9803;

        public EnableEncryptionParam() { }

        #region Properties

        /// <summary>
        /// Position 1 makes the server the second positional argument, after the cache name at
        /// position 0.
        /// </summary>
        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
        public string Server
        {
            get
            {
                return _serverName;
            }
            set
            {
                _serverName = value;
            }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = " Specifies the encryption key that will be used to encrypt and decrypt the cache data. This key must be securely generated and managed to maintain the integrity of the encryption process.", ValueFromPipeline = false)]
        [CLIArgument("k", "key", " Specifies the encryption key that will be used to encrypt and decrypt the cache data. This key must be securely generated and managed to maintain the integrity of the encryption process.", null, false)]
        public string Key
        {
            get
            {
                return _key;
            }
            // Writes the shared static field rather than per-instance state, so the last value set
            // wins process-wide.
            set
            {
                _key = value;
            }
        }

        /// <summary>
        /// No range check is made, so any int is stored, including 0 or a value above 65535.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", null, false)]
        public int Port
        {
            get
            {
                return _managementPort;
            }
            set
            {
                _managementPort = value;
            }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the encryption algorithm or provider to be used for encrypting the data.")]
        [CLIArgument("pn", "provider-name", "Specifies the encryption algorithm or provider to be used for encrypting the data.", null, false)]
        [ValidateNotNullOrEmpty]
        public EncryptionProviderType? Provider
        {
            get
            {
                return _encryptionProvider;
            }
            set
            {
                _encryptionProvider = value;
            }
        }


        /// <summary>
        /// Position 0 makes the cache name the first positional argument. Unlike the other
        /// properties here, it carries the Argument attribute with empty names instead of
        /// CLIArgument.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the name of the cache.")]
        [Argument("", "")]
        public string CacheName
        {
            get
            {
                return _cacheName;
            }
            set
            {
                _cacheName = value;
            }
        }

        #endregion
    }
}
