/*
 * Deactivates an NCache license key, either through the NCache service on a named server or
 * locally through LicensingHelper when no server is given. BeginProcessing calls DeactivateNCache.
 * That method connects first when Server is set, which also sets unregisterThroughService;
 * DeactivateCache reads this flag to choose the path. In offline mode, an hourly license is
 * refused before any deactivation is attempted. The returned result string is routed to normal or
 * error output according to the substrings it contains.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsLifecycle.Unregister, "NCacheLicense")]
    public class DeactivateNCacheBase : DeactivateNCacheParameters, IConfiguration
    {
        /// <summary>
        /// Contacted only when a server name is supplied; otherwise the local licensing path is
        /// used.
        /// </summary>
        private readonly NCacheRPCService NCache = new NCacheRPCService("");

        private ICacheServer cacheServer;
        /// <summary>
        /// Becomes true only after GetCacheServer succeeds. DeactivateCache reads it to call the
        /// service instead of the local helper.
        /// </summary>
        private bool unregisterThroughService = false;

        public void InitializeCommandLinePrameters(string[] args)
        {
            object baseObject = this;
            CommandLineArgumentParser.CommandLineParser(ref baseObject, args);
        }

        ///<summary>
        /// Validates the parameters passed to the command.
        ///</summary>
        /// <returns>
        /// True on successful validation.
        /// False on unsuccessful validation.
        /// </returns>
        public bool ValidateParameters()
        {
            // Performs no checks and only prints the logo, so DeactivateNCache ignores its return
            // value.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        ///<summary>
        /// Deactivates the NCache license.
        ///</summary>
        public void DeactivateNCache()
        {
            ValidateParameters();

            string result;

            // A null or empty Server leaves cacheServer null, and the deactivation then runs
            // against the local machine.
            if (Server != null && !Server.Equals(""))
            {
                this.NCache.ServerName = Server;
                this.NCache.Port = Port;

                try
                {
                    // TLS failures are printed in full. Any other connection failure gets a
                    // generic message, and both stop the command.
                    cacheServer = this.NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (TLSException ex)
                {
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                unregisterThroughService = true;
            }
            // OfflineDeactivate is nullable, so this branch runs only when it is explicitly true.
            if (OfflineDeactivate == true)
            {
                try
                {
                    if (cacheServer != null)
                    {
                        // The license duration comes from the connected server when there is one,
                        // or from a locally created ServerLicenseInfo otherwise. It is compared to
                        // the lowercased enum name, so "hourly" matches.
                        if (cacheServer.GetServerLicenseInfo(false).LicenseDuration == LicenseDuration.Hourly.ToString().ToLower())
                            throw new LicensingException("Hourly license is not allowed to offline deactivate.");
                    }
                    else
                    {
                        if (new ServerLicenseInfo(false).LicenseDuration == LicenseDuration.Hourly.ToString().ToLower())
                            throw new LicensingException("Hourly license is not allowed to offline deactivate.");
                    }

                }
                catch (LicensingException ex)
                {
                    OutputProvider.WriteErrorLine("Error: " + ex.Message);
                    return;
                }
            }


            result = DeactivateCache();

            // Successful results go to the primary output, failures to the error output.
            if (OfflineDeactivate == false && result.Contains("SUCCESS"))
            {
                OutputProvider.WriteLine(result);
            }
            else
            {
                // An offline result that carries a request code is normal output. It is followed
                // by a note that the licenses stay held until the code is used.
                if (OfflineDeactivate == true && result.Contains("Copy the Deactivation Request Code"))
                {
                    OutputProvider.WriteLine(result);
                    result = "\nYour machine is deactivated but your licenses will not be released until you deactivate by visiting the URL";
                    OutputProvider.WriteLine(result);
                }
                else
                {
                    if (OfflineDeactivate == true && result.Contains("Please copy this generated code"))
                    {
                        OutputProvider.WriteLine(result);
                    }
                    else
                        OutputProvider.WriteErrorLine(result);
                }
            }

        }

        /// <summary>
        /// Chooses between the remote service call and the local LicensingHelper call using the
        /// flag set during connection. Either way, it returns that call's result text unchanged.
        /// </summary>
        private string DeactivateCache()
        {
            string result = "";

            if (unregisterThroughService)
            {
                 result = cacheServer.DeactivateNCache(this.Key, (bool)OfflineDeactivate); 

            }
            else
            {
                result = LicensingHelper.DeactivateNCache(this.Key, (bool)OfflineDeactivate);
            }
            return result;
        }

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Unregister-NCacheLicense";
                DeactivateNCache();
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
