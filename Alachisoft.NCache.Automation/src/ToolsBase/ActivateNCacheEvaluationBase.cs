/*
 * Registers a machine for NCache evaluation as a PowerShell cmdlet, either locally through
 * LicensingHelper or on a named server through the NCache service's RPC connection.
 * BeginProcessing hooks assembly resolution, sets up output and then runs ActivateNCache.
 * ActivateNCache reads the current license info and installation type, compares the current role
 * (GetRegistrationType) with the requested one (GetInstallMode), and asks for confirmation when
 * they differ unless Force is set. RegisterEval performs the registration on the chosen path and
 * returns the response text with refreshed license info; success is judged from that text. The
 * helpers read fields that ActivateNCache fills, so they only work after it has set them.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management.Util;
using static Alachisoft.NCache.Licensing.LicenseManager;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Cmdlet Register-NCache. It registers this machine, or Server through its service, for
    /// evaluation in a chosen role.
    /// </summary>
    [System.Management.Automation.Cmdlet(System.Management.Automation.VerbsLifecycle.Register, "NCache")]
    public class ActivateNCacheEvaluationBase : ActivateNCacheEvaluationParameters, IConfiguration
    {
        /// <summary>
        /// The server name and port are assigned in ActivateNCache just before GetCacheServer is
        /// called, so the constructor argument is not what the connection uses.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");

        /// <summary>
        /// Set only on the remote path and disposed only after a successful remote registration.
        /// </summary>
        private ICacheServer cacheServer;
        /// <summary>
        /// True only once all three remote calls have succeeded; RegisterEval and the disposal step
        /// use it to choose the remote path.
        /// </summary>
        private bool registerThroughService;
        /// <summary>
        /// Holds the license state read before registering, then the state RegisterEval returns;
        /// GetRegistrationType reads it.
        /// </summary>
        private ServerLicenseInfo serverLicenseInfo;
        /// <summary>
        /// Set when the user confirms a role change, so a restart warning is shown after success.
        /// </summary>
        private bool isMachineRegistered;
        /// <summary>
        /// Must be set before GetRegistrationType runs; ActivateNCache assigns it on both paths
        /// before the role comparison.
        /// </summary>
        InstallationTypeProvider provider;

        #region Methods

        public bool ValidateParameters()
        {
            // The logo is printed before the key check, so it appears even when the key is
            // missing.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            // This method always returns true; a missing key only produces a message.
            if (String.IsNullOrEmpty(Key))
            {
                OutputProvider.WriteErrorLine("Evaluation Key must be specified.", System.Environment.NewLine);
            }

            return true;
        }

        public void ActivateNCache()
        {
            ToolsUtil.GetServiceBindedIP();

            if (!this.ValidateParameters()) return;

            // A non-empty Server selects the remote path; otherwise the machine running the cmdlet
            // is registered.
            if (Server != null && !Server.Equals(""))
            {
                this.NCache.Port = Port;
                this.NCache.ServerName = this.Server;

                try
                {
                    // The connection is given a 30-second timeout.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    serverLicenseInfo = cacheServer.GetServerLicenseInfo(false);
                    provider = cacheServer.GetInstallationTypeProvider();
                }
                catch (TLSException exp)
                {
                    // TLS failures print the full exception text, while any other failure gets a
                    // generic message; both end the cmdlet before any registration is attempted.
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
                // On the local path, the license info and installation type come from this machine
                // rather than from a service.
                serverLicenseInfo = new ServerLicenseInfo(false);
                provider = InstallationTypeProvider.Provider;
            }

            // Compared case-insensitively. Unlike license activation, there is no reactivation
            // exemption.
            if (serverLicenseInfo.LicenseType != LicenseType.EVAL && GetRegistrationType().ToLower().Equals(GetInstallMode().ToLower()) == false && !(bool)Force)
            {
                // Example: a non-evaluation license with a client installation gives "Remote
                // Client"; with RegisterAs = Server the requested role is "Cache Server", so the
                // roles differ and the user is asked unless Force is set.
                if (this.AskUserForReRegistration() == false)
                {
                    return;
                }
            }

            try
            {
                // The returned license info replaces the earlier one, so the edition display below
                // shows the state after registration.
                Tuple<string, ServerLicenseInfo> result = RegisterEval();
                string responseString = result.Item1;
                serverLicenseInfo = result.Item2;

                // Success or failure is decided only by whether the response text contains this
                // phrase.
                if (responseString.Contains("successfully registered"))
                {
                    // Force triggers the restart warning even when no prompt was shown.
                    if (isMachineRegistered || (bool)Force)
                    {
                        OutputProvider.WriteWarning("\nThe registration type for the machine has been updated to " + RegisterAs.ToString() + ". This change requires a restart of all NCache services and caches for the updates to take effect.\n");
                    }

                    OutputProvider.WriteLine(responseString);

                    // Edition details are shown unless the evaluation was only extended. The
                    // target is named by Server, or by the service's bound IP when Server is
                    // empty.
                    if (!responseString.Contains("automatically extended"))
                    {
                        VerifyLicenseBase verify = new VerifyLicenseBase();
                        verify.OutputProvider = OutputProvider;
                        verify.DisplayEditionInformation(serverLicenseInfo._licenseType, serverLicenseInfo, string.IsNullOrEmpty(Server) ? ToolsUtil.GetServiceBindedIP() : Server, false , provider);
                    }
                }
                else
                {
                    // Any response without the success phrase counts as a failure and ends the
                    // cmdlet here.
                    OutputProvider.WriteErrorLine(responseString);
                    return;
                }
            }
            catch (Exception exp)
            {
                // Any failure during registration or the edition display is reported here with
                // only its type name.
                OutputProvider.WriteErrorLine("An error of type '" + exp.GetType().ToString() + "' occured while registering this machine for evaluation. Please make sure that you run this command using administrative privileges.");
                return;
            }

            // Reached only after a successful registration. Only a remote connection is disposed.
            if (cacheServer != null && registerThroughService == true)
            {
                cacheServer.Dispose();
            }
            else
            {
                registerThroughService = false;
            }
        }

        /// <summary>
        /// Only reached when RegisterAs is set, because otherwise GetInstallMode equals
        /// GetRegistrationType. The prompt therefore names both roles.
        /// </summary>
        private bool AskUserForReRegistration()
        {
            // Starting empty means that when ReRegisterMachine is already set, no prompt appears
            // and neither branch below changes it, so the preset choice decides.
            String response = String.Empty;
            if (ReRegisterMachine == null)
            {
                OutputProvider.WriteLine("This machine is already registered as '" + GetRegistrationType() + "'.");
                OutputProvider.WriteLine("Are you sure you want to convert it to " + RegisterAs.ToString() + " (Y or N)?");

                var key = System.Console.ReadLine();
                response = key;
            }
            // "y" and "yes" are accepted in any case; any other non-empty answer records No, and
            // an empty answer leaves the choice unset, which returns false.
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

        private Tuple<String, ServerLicenseInfo> RegisterEval()
        {
            String response;

            // Uses the same condition as the disposal step in ActivateNCache, so the path chosen
            // here matches the connection that is later closed.
            if (cacheServer != null && registerThroughService == true)
            {
                // The current installation type comes from the info read before registering. The
                // license info is re-read afterward so the caller sees the new state.
                response = cacheServer.RegisterNCacheEvaluation(Key, OfflineAuthCode, serverLicenseInfo.InstallationType, GetInstallMode() , null, false, InstallType);
                serverLicenseInfo = cacheServer.GetServerLicenseInfo(false);
            }
            else
            {
                // On the local path, the license info is rebuilt from this machine after
                // registering so the caller sees the new state.
                response = LicensingHelper.RegisterNCacheEvaluation(Key, OfflineAuthCode, serverLicenseInfo.InstallationType, GetInstallMode() , null, InstallType);
                serverLicenseInfo = new ServerLicenseInfo(false);
            }

            return new Tuple<string, ServerLicenseInfo>(response, serverLicenseInfo);
        }

        /// <summary>
        /// The parser takes its target by ref as object, so this instance is passed in boxed form
        /// and receives the parsed values in its properties.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this as object;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }
        #endregion

        #region [ PowerShell Core overridden Methods ]

        /// <summary>
        /// All of the cmdlet's work runs here, once per invocation; ProcessRecord does nothing.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // The resolver is hooked before any other work so that dependent assemblies can be
                // located when the licensing and management code first loads.
                System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);

                // Every message in ActivateNCache and its helpers goes through OutputProvider, so
                // it is created before ActivateNCache runs.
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
        /// Role names here are "Cache Server", "Remote Client" and "Developer". Unlike the license
        /// cmdlet, the default is Remote Client.
        /// </summary>
        private String GetInstallMode()
        {
            // Example: RegisterAs = Client returns "Remote Client"; when RegisterAs is null, the
            // current role is returned, so the role comparison in ActivateNCache matches and no
            // prompt appears.
            if (RegisterAs != null)
            {
                switch (RegisterAs)
                {
                    case RegisterationType.Server:
                        {
                            return "Cache Server";
                        }

                    case RegisterationType.Client:
                        {
                            return "Remote Client";
                        }
                    case RegisterationType.Developer: 
                        {
                            return "Developer";
                        }
                    // Any RegisterationType value not listed above maps to Remote Client.
                    default:
                        {
                            return "Remote Client";
                        }

                }
            }
            else
            {
                return GetRegistrationType();
            }
        }

        /// <summary>
        /// Same precedence as the license cmdlet: an evaluation license counts as Cache Server
        /// before the provider is consulted.
        /// </summary>
        private String GetRegistrationType()
        {
            // Example: an EVAL license gives "Cache Server" even on a client installation;
            // otherwise the client flag is checked before the developer flag, and a provider with
            // neither flag set means Cache Server.
            if (serverLicenseInfo != null && serverLicenseInfo.LicenseType == LicenseType.EVAL)
            {
                return "Cache Server";
            }
            else if (provider.IsClientInstallation)
            {
                return "Remote Client";
            }
            else if (provider.IsDeveloperInstallation)
            {
                return "Developer";
            }
            else
            {
                return "Cache Server";
            }
        }

        /// <summary>
        /// Left empty, so pipeline input causes no extra registrations.
        /// </summary>
        protected override void ProcessRecord()
        {
           
        }

        #endregion
    }
}
