/*
 * Starts a bridge state transfer from PowerShell. BeginProcessing registers an assembly resolver
 * and an output console, then calls StartStateTransfer, which validates the cache names, connects
 * to Server and reads the bridge configuration for Name. It then reuses one service object,
 * pointing it at each bridge node in turn, so the _bridgeService and _bridgeServer fields always
 * hold the most recent connection. Errors inside StartStateTransfer are reported as a single
 * message line rather than as a full exception.
 */
using System;
using System.Management.Automation;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;


namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Cmdlet that starts state transfer from a source cache to a target cache over a bridge. It
    /// must run on the bridge's active node.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Start, "BridgeStateTransfer")]
    public class StartBridgeCacheStateTransferBase : StartBridgeCacheStateTransferParameters, IConfiguration
    {
        private NBridgeService _bridgeService;

        private IBridgeServer _bridgeServer;

        /// <summary>
        /// Returns false without printing the logo when the names match, so the logo appears only
        /// for a valid pair; for example "Cache1" and "cache1" are rejected.
        /// </summary>
        public bool ValidateParameters()
        {
            // Source and target must differ, ignoring case.
            if (SourceCache.Equals(TargetCache, StringComparison.InvariantCultureIgnoreCase))
            {
                OutputProvider.WriteErrorLine("Error: Same name caches have been specified as source and target cache. Please specify two different caches.");
                return false;
            }

            Util.ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        public void StartStateTransfer()
        {
            try
            {
                if (!ValidateParameters())
                {
                    return;
                }
                // A Port of -1 means none was given, so the service keeps its own starting port
                // for this first connection.
                _bridgeService = new NCBridgeRPCService(Server);
                if (Port != -1) _bridgeService.Port = Port;

                // If this returns null, the method ends quietly with no message, skipping both the
                // lookup and the transfer.
                _bridgeServer = _bridgeService.GetBridgeServer(TimeSpan.FromSeconds(30));

                // The default port is applied only after the first connection, so that connection
                // uses whatever port the service started with.
                if (Port == -1)
                {
                    _bridgeService.Port = (_bridgeService.UseTcp) ? BridgeConfigurationManager.NCacheTcpPort : BridgeConfigurationManager.NCacheHttpPort;
                }

                if (_bridgeServer != null)
                {
                    // Only the bridge named by Name is checked; a missing bridge is reported and
                    // the method returns without contacting any node.
                    var conf = _bridgeServer.GetBridgeConfiguration(Name);

                    if (conf == null)
                    {
                        OutputProvider.WriteErrorLine("No Bridge with Bridge ID '{0} exists' on Server {1}:{2}.", Name, _bridgeService.ServerName, _bridgeService.Port);
                        return;
                    }
                    var targetCaches = conf.TargetCacheConfigList;

                    var nodes = conf.GetBridgeNodeList();
                    var isActiveNode = false;


                    // Reconnects to each bridge node in turn and starts the transfer on the first
                    // one that reports itself active. Connection errors on any node abort the
                    // whole search.
                    foreach (string nodeIp in nodes)
                    {
                        // ServerName changes but Port does not, so every node is contacted on the
                        // port settled above. After the loop, _bridgeServer refers to the last
                        // node reached.
                        _bridgeService.ServerName = nodeIp;
                        _bridgeServer = _bridgeService.GetBridgeServer(TimeSpan.FromSeconds(30));
                        isActiveNode = _bridgeServer.IsActiveNode(Name);
                        if (isActiveNode == true)
                        {
                            _bridgeServer.StartStateTransfer(Name, SourceCache, TargetCache);
                            OutputProvider.WriteLine("State transfer initiated between '{0}' and '{1}' cache'", SourceCache, TargetCache);
                            break;
                        }
                        else
                        {
                            continue;
                        }

                    }
                    // Also reached when the node list is empty.
                    if (isActiveNode == false)
                    {
                        OutputProvider.WriteErrorLine($"Error: Bridge does not have any running active node. Please start bridge first.");
                    }

                }
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: Unable to initiate state transfer. " + exc.Message);
            }
        }
        public void InitializeCommandLinePrameters(string[] args)
        {
            Object paramList = this as Object;
            CommandLineArgumentParser.CommandLineParser(ref paramList, args);
        }
        /// <summary>
        /// Resolves missing dependency assemblies by simple name plus ".dll": the "service" folder
        /// two levels above this assembly on Windows, or "lib" on Linux. On other platforms the
        /// path stays empty, so loading is relative to the working directory.
        /// </summary>
        private static Assembly GetAssembly(Object sender, ResolveEventArgs args)
        {
            string path = "";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                path = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).Parent.Parent.FullName, "service");
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                path = Path.Combine(Directory.GetParent(Directory.GetParent(Assembly.GetExecutingAssembly().Location).Parent.FullName).FullName, "lib");
            }
            return Assembly.LoadFrom(Path.Combine(path, new AssemblyName(args.Name).Name + ".dll"));
        }

        protected override void BeginProcessing()
        {
            try
            {
                // The resolver is registered first so that dependency types needed by
                // StartStateTransfer can be found when they are first loaded.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Start-BridgeStateTransfer";
                StartStateTransfer();
            }
            catch (Exception exc)
            {
                // StartStateTransfer catches its own exceptions, so this catch mainly sees
                // failures from the setup lines above.
                OutputProvider.WriteErrorLine(exc);
            }
        }
        /// <summary>
        /// Left empty: all the work runs once in BeginProcessing, so pipeline input does not repeat
        /// the transfer.
        /// </summary>
        protected override void ProcessRecord()
        {
        }
    }
}
