/*
 * Gathers the settings for creating a bridge: its name, the server nodes, the bridge and service
 * ports, the queue size limits, and the replication and retry intervals. Every property is a
 * direct pass-through to a field whose initializer supplies the value used when the input is
 * omitted. Only Name and Server are Mandatory, and Name is the only positional input. No setter
 * checks sizes or intervals, so zero or negative numbers are stored as given.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddBridgeParameters : ParameterBase
    {
        private string _passiveNode = string.Empty;
        /// <summary>
        /// Backs Server and holds the whole server argument as one string, so a list of up to two
        /// nodes stays unsplit here.
        /// </summary>
        private string _activeNode = string.Empty;
        private string _bridgeId = "";
        private int port = -1;
        /// <summary>
        /// Both ports start at -1, which is not a valid port number, and keep it until bound.
        /// </summary>
        private int _bridgePort = -1;
        /// <summary>
        /// Both queue sizes default to 2048, which the help text gives in MB.
        /// </summary>
        private int _maxQueueSize = 2048;
        private int _replicatorQueueSize = 2048;
        /// <summary>
        /// The intervals default to 2 and 5, which the help text gives in seconds.
        /// </summary>
        private int _queueReplicationInterval = 2;
        private int _connectionRetryInterval = 5;
        /// <summary>
        /// Backs QueueOptimized and stays false unless the switch is present.
        /// </summary>
        private bool _queueOptimized;

        /// <summary>
        /// Mandatory, so binding fails when no server is given; the two-node limit in the help text
        /// is not checked here.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the server nodes that will be part of bridge. Maximum two nodes can be added.")]
        [CLIArgument("s", "server", "Specifies the server nodes that will be part of bridge. Maximum two nodes can be added.", null, false)]
        public string Server
        {
            get { return _activeNode; }
            set { _activeNode = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the port on which bridge nodes listen.")]
        [CLIArgument("bp", "bridge-port", "Specifies the port on which bridge nodes listen.", null, false)]
        public int BridgePort
        {
            get { return _bridgePort; }
            set { _bridgePort = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies an upper limit for the size of queue in MB. Default is 2048 MB")]
        [CLIArgument("mqs", "max-queue-size", "Specifies an upper limit for the size of queue in MB. Default is 2048 MB", null, false)]
        public int MaxQueueSize
        {
            get { return _maxQueueSize; }
            set { _maxQueueSize = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies each replicator queue size. Default is 2048 MB")]
        [CLIArgument("rqs", "replicator-queue-size", "Specifies each replicator queue size. Default is 2048 MB", null, false)]
        public int ReplicatorQueueSize
        {
            get { return _replicatorQueueSize; }
            set { _replicatorQueueSize = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies time interval in seconds between two consecutive replication operation on target cache. Default is 2 seconds.")]
        [CLIArgument("qri", "queue-replication-interval", "Specifies time interval in seconds between two consecutive replication operation on target cache. Default is 2 seconds.", null, false)]
        public int QueueReplicationInterval
        {
            get { return _queueReplicationInterval; }
            set { _queueReplicationInterval = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies time interval in seconds between consecutive connection retries to target cache if not connected. Default is 5 seconds.")]
        [CLIArgument("cri", "connection-retry-interval", "Specifies time interval in seconds between consecutive connection retries to target cache if not connected. Default is 5 seconds.", null, false)]
        public int ConnectionRetryInterval
        {
            get { return _connectionRetryInterval; }
            set { _connectionRetryInterval = value; }
        }

        /// <summary>
        /// Position 0, so a first unnamed argument becomes the bridge name.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the Bridge ID to be used.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("n", "name", "Specifies the name of the bridge.", false, true)]
        public string Name
        {
            get { return _bridgeId; }
            set { _bridgeId = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", null, false)]
        public int Port
        {
            // The expanded accessors behave like the others: the getter returns the field and the
            // setter stores the value unchanged.
            get
            {
                return port;
            }

            set
            {
                port = value;
            }
        }

        /// <summary>
        /// Takes pipeline input by property name only, so a piped object with a QueueOptimized
        /// property can set it.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies if queue is optimized. Default is false.")]
        [CLIArgument("qo", "queue-optimized", "Specifies if queue is optimized. Default is false.", false, false)]
        public SwitchParameter QueueOptimized
        {
            get { return _queueOptimized; }
            set { _queueOptimized = value; }
        }
    }
}
