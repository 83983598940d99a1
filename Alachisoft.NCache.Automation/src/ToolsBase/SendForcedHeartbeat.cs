/*
 * Implements the Send-Heartbeat PowerShell cmdlet, which connects to an NCache service on the
 * chosen server and port and asks it to send a forced heartbeat. BeginProcessing sets up the
 * output console and tool name, then calls SendHeartbeat. SendHeartbeat prints the logo, builds an
 * RPC service object from the inherited Server and Port, gets the cache server and reports the
 * heartbeat result. InitializeCommandLinePrameters lets the same properties be filled from a plain
 * argument array instead of PowerShell binding.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommunications.Send, "Heartbeat")]
    public class SendForcedHeartbeat : SendForcedHeartbeatBase, IConfiguration
    {
        private NCacheRPCService NCache;

        /// <summary>
        /// Parses, validates, and stores the command-line arguments.
        /// </summary>
        /// <param name="args">comand-line argument array</param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            // The parser takes its target by ref as object, so this is first copied into a local
            // of that type.
            object tempObject = this;
            Tools.Common.CommandLineArgumentParser.CommandLineParser(ref tempObject, args);
        }


        protected override void BeginProcessing()
        {
            try
            {
                // Must be set before SendHeartbeat, because the logo printing and both result
                // messages write through OutputProvider.
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Send-Heartbeat";
                SendHeartbeat();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        public void SendHeartbeat()
        {
           ValidateParameters();
           // Port and Server are assigned after construction and decide which service is
           // contacted.
           NCache = new NCacheRPCService("");
           NCache.Port = Port;
           NCache.ServerName = Server;
           try {
               // Waits up to 30 seconds for the cache server connection.
               var Response = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
               HeartbeatResponse HeartbeatResponse = Response.SendForcedHeartbeat();
               // A null response produces no output at all.
               if (HeartbeatResponse != null)
               {
                   if (HeartbeatResponse.Error == null)
                       OutputProvider.WriteLine("Heartbeat has been sent successfully.");
                   else
                       OutputProvider.WriteErrorLine("An error occured while sending forced heartbeat. " + HeartbeatResponse.Error);
               }
           }
           catch (Exception e)
           {
               // Connection and call failures are reported here and not rethrown, so the outer
               // catch in BeginProcessing does not see them.
               OutputProvider.WriteErrorLine("An exception occured while sending forced heartbeat. " + e.Message);
           }
        }
        /// <summary>
        /// Performs no checks: it only prints the logo according to printLogo and returns true.
        /// </summary>
        public bool ValidateParameters()
        {
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }
    }
}
