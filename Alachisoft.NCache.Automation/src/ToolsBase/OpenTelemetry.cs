/*
 * Updates the OpenTelemetry settings of one or more NCache server nodes as the
 * Set-NCacheOpenTelemetry cmdlet. ValidateParameters checks endpoint syntax, fills in missing
 * protocols, requires an endpoint when enabling, and builds the server list. SetOpenTelemetry
 * walks that list: for each node it connects over RPC, reads the current OpenTelemetryConfig,
 * overwrites its enabled flags, endpoints and protocols, and saves it back with the same encrypted
 * credentials. A connection failure on one node stops the remaining ones.
 */
using System;
using System.Management.Automation;
using System.Net;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Set, "NCacheOpenTelemetry")]
    public class OpenTelemetry : OpenTelemetryParamter, IConfiguration
    {
        /// <summary>
        /// Target node names: the local machine name when -Server is empty, otherwise the
        /// comma-separated list split as is, so 'a,b' gives two entries and spaces around names are
        /// kept.
        /// </summary>
        string[] servers;

        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        public bool ValidateParameters()
        {
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            // Only non-empty endpoints are format-checked; an omitted one is allowed here and
            // later stored as null.
            if (!string.IsNullOrEmpty(MetricsEndpoint) && !IsValidEndpoint(MetricsEndpoint))
            {
                OutputProvider.WriteErrorLine("Error: Metrics EndPoint is not valid. Specify it as <IP address>:<port>. ");
                return false;
            }

            if (!string.IsNullOrEmpty(LogsEndpoint) && !IsValidEndpoint(LogsEndpoint))
            {
                OutputProvider.WriteErrorLine("Error: Logs EndPoint is not valid. Specify it as <IP address>:<port>.");
                return false;
            }

            // Default missing protocols to Http so the value stored in config is valid.
            if (!MetricsProtocol.HasValue)
                MetricsProtocol = OpenTelemetryProtocol.Http;
            if (!LogsProtocol.HasValue)
                LogsProtocol = OpenTelemetryProtocol.Http;

            // Enabling requires at least one endpoint, while disabling with none is accepted and
            // clears both stored endpoints.
            if (Enabled == OpenTelemetryState.True
                && string.IsNullOrWhiteSpace(MetricsEndpoint)
                && string.IsNullOrWhiteSpace(LogsEndpoint))
            {
                OutputProvider.WriteErrorLine(
                    "Error: At least one endpoint (Metrics or Logs) must be specified when OpenTelemetry is enabled.");
                return false;
            }

            if (string.IsNullOrEmpty(Server))
            {
                servers = new string[1];
                servers[0] = Environment.MachineName;
            }
            else { servers = Server.Split(','); }

            return true;
        }

        /// <summary>
        /// Grpc and Https map to their own names; Http, any other value and null all map to
        /// 'HttpProtobuf'.
        /// </summary>
        private static string ToConfigProtocol(OpenTelemetryProtocol? protocol)
        {
            if (protocol.HasValue)
            {
                switch (protocol.Value)
                {
                    case OpenTelemetryProtocol.Grpc:
                        return "Grpc";
                    case OpenTelemetryProtocol.Https:
                        return "Https";
                }
            }
            return "HttpProtobuf";
        }

        private static bool IsValidEndpoint(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint)) return false;
            var splitEndpoint = endpoint.Split(':');
            if (splitEndpoint.Length != 2)
                return false;

            // The host must be 'localhost' in any letter case or a parseable IP address; other
            // host names are refused.
            if (!splitEndpoint[0].Trim().ToLower().Equals("localhost") && !IPAddress.TryParse(splitEndpoint[0].Trim(), out IPAddress ipAddress))
                return false;

            // The port part only needs to parse as an int for the endpoint to be accepted.
            if (!int.TryParse(splitEndpoint[1], out int port))
                return false;
            return true;
        }
        /// <summary>
        /// Configures OpenTelemetry on server.
        /// </summary>
        public void SetOpenTelemetry()
        {
            if (!ValidateParameters()) return;

            ICacheServer serverNode = null;
            // Credentials stay null when either value equals the empty string; the same encrypted
            // pair is reused for every server.
            byte[] uid = null, pwd = null;

            if (UserId != string.Empty && Password != string.Empty)
            {
                uid = EncryptionUtil.Encrypt(UserId);
                pwd = EncryptionUtil.Encrypt(Password);
            }

            // One RPC service object is reused, and only its ServerName changes on each iteration.
            NCacheRPCService rpcService = new NCacheRPCService("");

            try
            {
                foreach (string serverName in servers)

                {
                    rpcService.ServerName = serverName;
                    try
                    {
                        serverNode = rpcService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    }
                    catch (Exception exc)
                    {
                        // The inner exception's message is preferred. The return ends the whole
                        // command, so servers after the failing one are not updated.
                        if (exc.InnerException != null)
                            OutputProvider.WriteErrorLine(exc.InnerException.Message);
                        else
                            OutputProvider.WriteErrorLine(exc.Message);
                        return;
                    }
                    // The current config is read first so that settings not assigned below keep
                    // the values the node returned.
                    OpenTelemetryConfig openTelemetryConfig = serverNode.GetOpenTelemetryConfiguration(uid, pwd);

                    // When the node returns no config, nothing is saved for it, yet the message
                    // below still prints.
                    if (openTelemetryConfig != null)
                    {
                        openTelemetryConfig.Enabled = Enabled == OpenTelemetryState.True;
                        openTelemetryConfig.ClientEnabled = ClientEnabled;
                        // Endpoints pass through ToolsUtil.ToLocalIp before storing, and an
                        // omitted endpoint is stored as null, replacing any earlier value.
                        openTelemetryConfig.Logs.Endpoint = string.IsNullOrWhiteSpace(LogsEndpoint) ? null : ToolsUtil.ToLocalIp(LogsEndpoint);
                        openTelemetryConfig.Logs.Protocol = ToConfigProtocol(LogsProtocol);
                        openTelemetryConfig.Metrics.Endpoint = string.IsNullOrWhiteSpace(MetricsEndpoint) ? null : ToolsUtil.ToLocalIp(MetricsEndpoint);
                        openTelemetryConfig.Metrics.Protocol = ToConfigProtocol(MetricsProtocol);

                        serverNode.SaveOpenTelemetryConfiguration(openTelemetryConfig, uid, pwd);
                    }
                    OutputProvider.WriteLine("OpenTelemetry configuration updated successfully on server '{0}'.", serverName);
                }
            }
            catch (Exception e)
            {
                // A read or save error stops the loop; both the message and the full exception
                // text are written.
                OutputProvider.WriteErrorLine("Error : {0}", e.Message);
                OutputProvider.WriteErrorLine(e.ToString());
                return;
            }
            finally
            {
                serverNode?.Dispose();
                rpcService.Dispose();
            }
        }

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += Util.AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Set-NCacheOpenTelemetry";
                SetOpenTelemetry();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        protected override void ProcessRecord()
        {
        }
    }
}
