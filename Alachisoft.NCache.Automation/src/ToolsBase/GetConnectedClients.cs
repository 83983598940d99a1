/*
 * Lists the clients connected to a cache server, showing each one's IP address, license count and
 * MAC address, as a PowerShell cmdlet. BeginProcessing sets up assembly resolution and PowerShell
 * output and calls ListConnectedClients. That method sets the server and port, connects through
 * the RPC service with a 30-second timeout, checks credentials and reads the server's license
 * information. An edition ID whose second dash-separated part starts with "CNT", or an evaluation
 * license, gets a message instead of a list. The RPC service is disposed in finally.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// The Get-ConnectedClients cmdlet lists the clients connected to a cache server
    /// </summary>
    [Cmdlet(VerbsCommon.Get, CmdletNouns.ConnectedClients)]

    public class GetConnectedClients : GetConnectedClientsParameters, IConfiguration
    {
        /// <summary>
        /// Created when the cmdlet is constructed, then configured and disposed by
        /// ListConnectedClients.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        /// <summary>
        /// Three left-aligned columns 15, 10 and 25 characters wide, shared by the header, the dash
        /// line and each client row.
        /// </summary>
        private const string OUTPUT_FORMAT = "{0,-15} {1,-10} {2,-25}";
        #region IToolComamnd Members
        /// <summary>
        /// Writes one row per client in the same column layout as the header.
        /// </summary>
        private void PrintLicenseInfo(ClientLicense clientLicense)
        {
            OutputProvider.WriteLine(OUTPUT_FORMAT, clientLicense.IpAddress, clientLicense.Licenses, clientLicense.Mac);
        }
        /// <summary>
        /// Performs operation against cache server
        /// </summary>
        public void ListConnectedClients()
        {
            // ListConnectedClients does not call ValidateParameters; it prints the logo itself
            // before connecting.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            // A Port of -1 leaves NCache.Port at the RPC service's own value, and a null or empty
            // Server leaves ServerName unchanged.
            if (Port != -1) NCache.Port = Port;
            if (Server != null && !Server.Equals(""))
                NCache.ServerName = Server;
            string bindip = string.Empty;
            try
            {
                ICacheServer server = null;

                try
                {
                    server = NCache.GetCacheServer(new System.TimeSpan(0, 0, 0, 30), true);
                }
                catch (TLSException ex)
                {
                    // A TLS failure prints the exception's full text; any other connection failure
                    // gets the generic message below.
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                // The bind IP is used in the listing header below.
                bindip = server.GetBindIP();
                if (server != null)
                {
                    if (!ToolsUtil.VerifySecurity(server, UserId, Password))
                    {
                        OutputProvider.WriteErrorLine("SecurityException: You do not have permissions to perform this operation on: " + NCache.ServerName);
                        return;
                    }

                    ServerLicenseInfo licenseInfo = server.GetServerLicenseInfo(false);
                    // The edition ID is split on '-' and its second part is tested, e.g. "AB-CNT1"
                    // gives "CNT1", which takes this branch.
                    if (licenseInfo._editionID.Split('-')[1].StartsWith("CNT"))
                    {
                        OutputProvider.WriteLine("This command is only valid of Server installations");
                    }
                    else if (licenseInfo.LicenseType.Equals(LicenseManager.LicenseType.EVALUATIONAL))
                    {
                        // Reached only when the edition test fails and the license type is
                        // EVALUATIONAL.
                        OutputProvider.WriteLine("Client connections are not counted while a cache server is in evaluation period.");
                    }
                    else
                    {
                        // An empty string is passed as the argument, and an empty array leads to
                        // the "No clients" message below.
                        ClientLicense[] clientLicenses = server.LoadClientLicensingInformation("");

                        OutputProvider.WriteLine("Listing connected client on server {0}" + Environment.NewLine, bindip);
                        if (clientLicenses.Length != 0)
                        {
                            OutputProvider.WriteLine(OUTPUT_FORMAT, "IP-Address", "Licenses", "Client-MAC");
                            OutputProvider.WriteLine(OUTPUT_FORMAT, "----------", "--------", "----------");
                            for (int i = 0; i < clientLicenses.Length; i++)
                            {
                                ClientLicense clientLicense = clientLicenses[i];
                                PrintLicenseInfo(clientLicense);
                            }
                        }
                        else
                        {
                            OutputProvider.WriteLine("No clients are connected.");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Both the short message and the full exception text are written.
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
                OutputProvider.WriteErrorLine(exc.ToString());
            }
            finally
            {
                NCache.Dispose();
            }
            // After an early return inside the try this line is skipped; it runs only when the try
            // completes or its catch has handled an exception.
            OutputProvider.WriteLine(Environment.NewLine);
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        #endregion

        #region /   --- PowerShell ---   /

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);

                TOOLNAME = "Get-ConnectedClients";
                // The listing runs once here; ProcessRecord is empty, so piped input does not
                // repeat it.
                ListConnectedClients();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }

        protected override void ProcessRecord()
        {
        }

        #endregion

        public bool ValidateParameters()
        {
            return false;
        }
    }
}
