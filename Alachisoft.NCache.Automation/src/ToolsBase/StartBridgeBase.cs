/*
 * Implements the Start-Bridge cmdlet, which starts a named bridge on one or more bridge servers.
 * ValidateParameters resolves the server list. StartBridge then, for each server, builds a bridge
 * RPC service, sets its port through SetParameters and connects. It checks that the bridge exists
 * and has at least two target caches, then starts it with credentials. A private assembly resolver
 * loads missing assemblies from a folder two levels above this assembly.
 */
using System;
using System.Collections;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using Alachisoft.NCache.Bridging.Configuration;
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
    [Cmdlet(VerbsLifecycle.Start, "Bridge")]
    public class StartBridgeBase : StartBridgeParameters, IConfiguration
    {
        /// <summary>
        /// Holds the bridge names to start; ValidateParameters adds Name, so each run starts that
        /// one bridge on every server reached.
        /// </summary>
        private ArrayList s_BridgeId = new ArrayList();

        private NBridgeService _bridgeService;
        
        private IBridgeServer _bridgeServer;

        private string[] servers;

        /// <summary>
        /// Must run after _bridgeService is assigned for the current server; -1 means no port was
        /// given and picks the TCP or HTTP default from BridgeConfigurationManager.
        /// </summary>
        public void SetParameters()
        {
            _bridgeService.Port = Port;

            if (Port == -1)
            {
                _bridgeService.Port = (_bridgeService.UseTcp) ? BridgeConfigurationManager.NCacheTcpPort : BridgeConfigurationManager.NCacheHttpPort;
            }
        }

        public bool ValidateParameters()
        {
            // No -Server means the local machine; otherwise names come from a comma split, so
            // 'a,b' gives two servers.
            if (string.IsNullOrEmpty(Server))
            {
                servers = new string[1];
                servers[0] = Environment.MachineName;
            }
            else
            {
                servers = Server.Split(',');
            }

            s_BridgeId.Add(Name);

            if (s_BridgeId.Count == 0)
            {
                OutputProvider.WriteErrorLine("Error: Bridge name not specified.");
                return false;
            }

            Util.ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        public void StartBridge()
        {
            try
            {


                if (!ValidateParameters())
                    return;

                foreach (string serverName in servers)
                {
                    // A failure to connect to one server is reported and that server is skipped;
                    // when the exception has an empty message, its inner exception is printed
                    // instead.
                    try
                    {
                        _bridgeService = new NCBridgeRPCService(serverName);
                        SetParameters();

                        _bridgeServer = _bridgeService.GetBridgeServer(TimeSpan.FromSeconds(30));
                    }
                    catch (Exception ex)
                    {
                        if (string.IsNullOrEmpty(ex.Message))
                        {
                            OutputProvider.WriteErrorLine(ex.InnerException.ToString());
                        }
                        else
                        {
                            OutputProvider.WriteErrorLine("Error: {0}", ex.Message);
                        }
                        continue;
                    }

                    // A null server ends the whole run, not only this iteration.
                    if (_bridgeServer == null) return;

                    BridgeConfiguration conf = _bridgeServer.GetBridgeConfiguration(Name);

                    // These throws leave the server loop for the outer catch, so servers after
                    // this one are not tried.
                    if (conf == null)
                        throw new Exception("Specified bridge does not exist.");

                    if (conf.TargetCacheConfigList.Count < 2)
                        throw new Exception("Minimum two caches are required to start the bridge.");

                    // Per-bridge failures are caught here, so one bridge failing does not stop the
                    // others; credentials go through EncryptionUtil.OldEncrypt.
                    foreach (string id in s_BridgeId)
                    {
                        try
                        {
                            OutputProvider.WriteLine("Starting Bridge '{0}' on {1}:{2}.", id, _bridgeService.ServerName, _bridgeService.Port);
                            _bridgeServer.StartBridge(id, EncryptionUtil.OldEncrypt(UserId), EncryptionUtil.OldEncrypt(Password));
                            OutputProvider.WriteLine("Bridge '{0}' successfully started on {1}:{2}.", id, _bridgeService.ServerName, _bridgeService.Port);
                        }
                        catch (SecurityException exc)
                        {
                            OutputProvider.WriteErrorLine("Failed to start bridge '{0}'. Error: {1} ", id, exc.Message);
                        }
                        catch (Exception exc)
                        {
                            OutputProvider.WriteErrorLine("Failed to start bridge '{0}'. Error: {1} ", id, exc.Message);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
            }
            finally
            {
                if (_bridgeService != null)
                {
                    _bridgeService.Dispose();
                }
            }
        }
        public void InitializeCommandLinePrameters(string[] args)
        {
            Object paramList = this as Object;
            CommandLineArgumentParser.CommandLineParser(ref paramList, args);

        }
        /// <summary>
        /// Probes two directory levels above the executing assembly's folder: the service folder
        /// there on Windows, the lib folder on Linux. For an assembly at /opt/x/bin/tools/a.dll on
        /// Linux, a lookup for Foo loads /opt/x/lib/Foo.dll. On other platforms path stays empty
        /// and only the bare file name is used.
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

        /// <summary>
        /// Uses this class's own resolver rather than the shared one, and does all work here so it
        /// runs once per invocation.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Start-Bridge";
                StartBridge();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }
        protected override void ProcessRecord()
        {
        }
    }
}
