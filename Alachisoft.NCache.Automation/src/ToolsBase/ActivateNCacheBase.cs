/*
 * A PowerShell cmdlet that activates an NCache license. BeginProcessing prepares output and
 * assembly resolution, then runs ActivateNCache. ActivateNCache validates the parameters and loads
 * the current license info and installation provider. These come from a remote NCache service over
 * RPC when a server is named, and from the local machine otherwise. It then compares the requested
 * registration type with the current one, asking the user if needed, and hands activation either
 * to the remote cache server or to LicensingHelper. The returned message is sorted by substring
 * into a success, offline-request or error report. The fields cacheServer, registerThroughService,
 * serverLicenseInfo and provider are filled in ActivateNCache before the helper methods read them.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management.Util;
using static Alachisoft.NCache.Licensing.LicenseManager;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [System.Management.Automation.Cmdlet(System.Management.Automation.VerbsLifecycle.Register, "NCacheLicense")]
    public class ActivateNCacheBase : ActivateNCacheParameters, IConfiguration
    {
        /// <summary>
        /// ActivateNCache sets the RPC client's port and server name before it is asked for a cache
        /// server.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        private ICacheServer cacheServer;
        /// <summary>
        /// ValidateParameters accepts a key only if it has exactly 24 or 36 characters.
        /// </summary>
        internal const int CLOUD_ACTIVATION_KEY_LENGTH = 36;
        internal const int LICENSE_KEY_LENGTH = 24;
        /// <summary>
        /// Set only after the remote service answered both calls; ActivateCache uses it to pick the
        /// remote or local activation route.
        /// </summary>
        private bool registerThroughService;
        private ServerLicenseInfo serverLicenseInfo;
        /// <summary>
        /// Set when the user confirms reregistration; it triggers the restart warning after
        /// activation.
        /// </summary>
        private bool isMachineRegistered;
        /// <summary>
        /// GetRegistrationType reads this without a null check, so it must be assigned before that
        /// method runs.
        /// </summary>
        InstallationTypeProvider provider;

        #region Methods

        public bool ValidateParameters()
        {
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            // Offline activation that already carries an authorization code skips the key and
            // environment checks, since it completes an earlier request.
            if ((bool)OfflineActivate && !string.IsNullOrEmpty(AuthCode))
            {
                return true;
            }

            if (string.IsNullOrEmpty(Key))
            {
                OutputProvider.WriteErrorLine("{0}Key must be specified.{0}", System.Environment.NewLine);
                return false;
            }

            // A key of any other length, for example 30 characters, is rejected here.
            if (Key.Length != ActivateNCacheBase.LICENSE_KEY_LENGTH && Key.Length != ActivateNCacheBase.CLOUD_ACTIVATION_KEY_LENGTH)
            {
                OutputProvider.WriteErrorLine("{0}Invalid key specified.{0}", System.Environment.NewLine);
                return false;
            }

            if (string.IsNullOrEmpty(Environment))
            {
                OutputProvider.WriteErrorLine("{0}Environment name must be specified.{0}", System.Environment.NewLine);
                return false;
            }

            return true;
        }


        public void ActivateNCache()
        {
            if (!this.ValidateParameters()) return;

            // Hourly licenses are refused before any server contact when offline activation is
            // requested.
            if ((bool)OfflineActivate && LicenseDuration == Tools.Common.LicenseDuration.Hourly)
            {
                OutputProvider.WriteErrorLine("Error: Hourly license is not allowed to offline activate.");
                return;
            }

            String result = null;


            // A null or empty server name selects the local route in the else branch.
            if (Server != null && !Server.Equals(""))
            {
                this.NCache.Port = Port;
                this.NCache.ServerName = this.Server;

                try
                {
                    // The remote service is given 30 seconds to respond.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                    serverLicenseInfo = cacheServer.GetServerLicenseInfo(false);
                    provider = cacheServer.GetInstallationTypeProvider();
                }
                catch (TLSException exp)
                {
                    OutputProvider.WriteErrorLine("Error: " + exp.ToString());
                    return;

                }

                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                registerThroughService = true;
            }
            else
            {
                // Locally, the license info and installation provider are read from this machine.
                serverLicenseInfo = new ServerLicenseInfo(false);
                provider = InstallationTypeProvider.Provider;
            }

            // The prompt appears only when the current license is not EVAL, this is not a
            // reactivation, and Force is off. It also requires the requested mode to differ from
            // the current one. Example: on a Client installation with RegisterAs Server, "Client"
            // differs from "Server", so the user is asked.
            if (serverLicenseInfo.LicenseType != LicenseType.EVAL && !(bool)Reactivate && GetRegistrationType().Equals(GetInstallMode()) == false && !(bool)Force)
            {
                if (this.AskUserForReRegistration() == false)
                {
                    return;
                }
            }

            // During reactivation the registration type must match the existing one, so a mismatch
            // stops here.
            if ((GetRegistrationType().Equals(GetInstallMode()) == false) && (bool)Reactivate == true)
            {
                OutputProvider.WriteErrorLine("Machine is activated with " + GetRegistrationType() + " and cannot be changed at the time of reactivation.");
                return;
            }

            result = null;
            result = ActivateCache();

            // This warning is written before the result is checked. It appears whenever the user
            // confirmed or Force was set, whatever the activation outcome.
            if (isMachineRegistered || (bool)Force)
            {
                OutputProvider.WriteWarning("\nThe registration type for the machine has been updated to " + RegisterAs.ToString() + ". This change requires a restart of all NCache services and caches for the updates to take effect.");
            }

            // Success is judged only by known phrases in the returned message; anything unmatched
            // falls to the error branch.
            if (result.Contains("SUCCESS") || result.Contains("Your TRIAL License of NCache has been activated.") || result.Contains("FREE evaluation") || result.Contains("License registration is only supported on cache servers") || result.Contains("Activated"))
            {
                OutputProvider.WriteLine(result);
                return;
            }
            else if ((bool)OfflineActivate && result.Contains("Following is an"))
            {
                OutputProvider.WriteLine(result);
                result = @"
Please copy it to another computer with Internet access, open that URL to obtain ""Activation Authorization Code"", copy that Activation Authorization Code back to this computer and complete your Activation using following command.

Register-NCacheLicense -AuthCode <Activation Authorization Code> 
";
                OutputProvider.WriteLine(result);
                return;
            }
            else
            {
                OutputProvider.WriteErrorLine(result);
                return;
            }

        }

        /// <summary>
        /// Both routes receive the same arguments, with the license duration lowercased (Hourly
        /// becomes "hourly") and the mode taken from GetInstallMode.
        /// </summary>
        private String ActivateCache()
        {
            string result = "";

            if (registerThroughService)
                result = cacheServer.ActivateNCache(Key, AuthCode, (bool)Reactivate, (bool)OfflineActivate, Environment, Clients, GetInstallMode(), LicenseDuration.ToString().ToLower(), false, (bool)Local, InstallType);
            else
                result = LicensingHelper.ActivateNCache(Key, AuthCode, (bool)Reactivate, (bool)OfflineActivate, Environment, Clients, GetInstallMode(), LicenseDuration.ToString().ToLower(), false, (bool)Local, InstallType);

            return result;
        }

        /// <summary>
        /// Fills this instance's parameter properties from the raw argument array, for use outside
        /// PowerShell.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this as object;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        #endregion

        #region [ PowerShell Core overridden Methods ]

        /// <summary>
        /// All the cmdlet's work runs here, and any exception is written as an error line instead
        /// of being rethrown.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // The resolver is attached before ActivateNCache runs.
                System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);

                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Register-NCache";

                ActivateNCache();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// There is no per-record work; everything runs once in BeginProcessing.
        /// </summary>
        protected override void ProcessRecord()
        {

        }

        #endregion

        /// <summary>
        /// Returns the second dash-separated part of the edition ID, so an ID "A-B" yields "B". The
        /// info comes from the remote server when connected and is built locally otherwise.
        /// </summary>
        private String InstallationType()
        {
            ServerLicenseInfo serverInfo;

            if (cacheServer != null && registerThroughService == true)
            {
                serverInfo = cacheServer.GetServerLicenseInfo(false);
            }
            else
            {
                LicenseMode(null, false);
                serverInfo = new ServerLicenseInfo(false);
            }

            if (serverInfo != null && serverInfo._editionID?.Split('-')[1] != null)
                return serverInfo._editionID.Split('-')[1];
            else
                return null;
        }

        /// <summary>
        /// If ReRegisterMachine is already set, the console is not read and the empty response
        /// keeps that value. Otherwise "y" or "yes" in any case means Yes and any other non-empty
        /// answer means No. An empty answer leaves it unset, and the method returns false.
        /// </summary>
        private bool AskUserForReRegistration()
        {
            String response = String.Empty;
            if (ReRegisterMachine == null)
            {
                OutputProvider.WriteLine("This machine is already registered as NCache " + GetRegistrationType() + ". Are you sure you want to reregister it (Y or N)?");

                var key = System.Console.ReadLine();
                response = key;
            }
            if (response.ToLower() == "y" || response.ToLower() == "yes")
            {
                ReRegisterMachine = BinaryChoice.Yes;
            }
            else if (response != string.Empty)
            {
                ReRegisterMachine = BinaryChoice.No;
            }

            if (ReRegisterMachine == BinaryChoice.Yes)
            {
                isMachineRegistered = true;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// An EVAL license always reports "Server", whatever the installation type. Otherwise the
        /// provider's client flag, then its developer flag, decides, with "Server" as the fallback.
        /// </summary>
        private String GetRegistrationType()
        {
            if (serverLicenseInfo != null && serverLicenseInfo.LicenseType == LicenseType.EVAL)
            {
                return "Server";
            }
            else if (provider.IsClientInstallation)
            {
                return "Client";
            }
            else if (provider.IsDeveloperInstallation)
            {
                return "Developer";
            }
            else
            {
                return "Server";
            }
        }

        /// <summary>
        /// When RegisterAs is null, the current registration type is returned, so the comparisons
        /// in ActivateNCache find no change. Any RegisterAs value other than Client maps to
        /// "Server".
        /// </summary>
        private String GetInstallMode()
        {
            if (RegisterAs != null)
            {
                switch (RegisterAs)
                {
                    case ActivationRegisterationType.Server:
                        {
                            return "Server";
                        }
                    case ActivationRegisterationType.Client:
                        {
                            return "Client";
                        }

                    default:
                        {
                            return "Server";
                        }

                }
            }
            else
            {
                return GetRegistrationType();
            }
        }



    }
}
