/*
 * Implements the Set-NCacheEndPointMapping cmdlet, which records a mapping from internal to
 * external endpoints in the server-endpoints.ncconf files of a set of servers. BeginProcessing
 * sets up output and calls Run, which checks that both endpoint strings are present, checks their
 * format with EndPointParsing, fills in defaults for servers and port, and hands the strings to
 * ManagementWorkFlow.UpdateServerMappingConfig. Exceptions raised in Run are caught and written as
 * errors.
 */
using System;
using System.Net;
using System.Management.Automation;
using Alachisoft.NCache.Management.Management.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet("Set", "NCacheEndPointMapping")]
    public class UpdateEndPoints : UpdateEndPointsParam
    {
        /// <summary>
        /// Replaced with the cmdlet name in BeginProcessing before Run, so the logo printed by
        /// ValidateParameters shows that name.
        /// </summary>
        private string TOOLNAME = "UpdateEndPoints Tool";


        /// <summary>
        /// Accepts only literal IPv4 or IPv6 addresses; host names fail.
        /// </summary>
        public static bool IsValidIP(string ip)
        {
            return IPAddress.TryParse(ip, out _);
        }
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(ExternalEndPoints))
            {
                OutputProvider.WriteErrorLine("Error: ExternalEndPoints not specified");
                return false;
            }
            if (string.IsNullOrEmpty(InternalEndPoints))
            {
                OutputProvider.WriteErrorLine("Error: InternalEndPoints not specified");
                return false;
            }
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }
        /// <summary>
        /// Expects each string as an IP, a colon, then a comma-separated port list; ports are
        /// paired by position and each pair is checked by AppUtil.ValidatePorts.
        /// </summary>
        public bool EndPointParsing()
        {
            string[] internalendpoints = InternalEndPoints.Split(':');
            string[] externalendpoints = ExternalEndPoints.Split(':');

            // internalendpoints.Length should be equal to Externalendpoints.Length

            if (internalendpoints.Length != externalendpoints.Length)
            {
                // A mismatch in the number of colon-separated parts fails without writing an
                // error.
                return false;
            }

            if (!IsValidIP(internalendpoints[0]))
            {
                OutputProvider.WriteErrorLine("Invalid IPAddress provided for internal endpoints: " + internalendpoints[0]);
                return false;
            }
            if (!IsValidIP(externalendpoints[0]))
            {
                OutputProvider.WriteErrorLine("Invalid IPAddress provided for external endpoints: " + externalendpoints[0]);
                return false;
            }
            string[] internalports = internalendpoints[1].Split(',');
            string[] externalports = externalendpoints[1].Split(',');
            // Both port lists must have the same count, since the first internal port maps to the
            // first external one and so on.
            if (internalports.Length != externalports.Length)
            {
                OutputProvider.WriteErrorLine("Ranges for internal and external endpoints are not equal.");
                return false;
            }

            for (var i = 0; i < internalports.Length; i++)
            {
                string internalport = internalports[i];
                string externalport = externalports[i];
                string errorMessage;

                if (!AppUtil.ValidatePorts(internalport, externalport, out errorMessage))
                {
                    OutputProvider.WriteErrorLine(errorMessage);
                    return false;
                }
            }

            return true;
        }

        public void Run()
        {
            try
            {

                if (!ValidateParameters())
                {
                    return;
                }

                if (!EndPointParsing())
                {
                    return;
                }

                // With no servers given, only the local machine is updated.
                if (this.Servers == null || this.Servers.Length == 0)
                {
                    this.Servers = new string[1];
                    this.Servers.SetValue(Environment.MachineName, 0);
                }

                // -1 stands for no port given, and the default NCache TCP port is used.
                if (this.Port == -1)
                {
                    this.Port = CacheConfigManager.NCacheTcpPort;
                }

                // The raw endpoint strings are passed on; the split pieces above are used only for
                // checking.
                ManagementWorkFlow.UpdateServerMappingConfig(this.Servers, InternalEndPoints, ExternalEndPoints, this.Port);
            
                OutputProvider.WriteLine("server-endpoints.ncconf file(s) successfully updated for specified cluster...");
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Called by windows powershell on start of the processing pipeline
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);

                TOOLNAME = "Set-NCacheEndPointMapping Cmdlet";
                Run();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }
    }
}
