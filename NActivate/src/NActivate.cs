/*
 * Runs license activation, deactivation and evaluation registration from the command line. Main
 * attaches an assembly-resolve handler and hands the arguments to NActivate.Run, which sends a
 * leading -RegisterNCacheForEvaluation switch to the evaluation path and all other input to
 * Activation. Activation builds an ActData record and parses switches into locals. It validates
 * the key and environment name, copies the values onto actData.LicenseProperties and then picks
 * one flow: second manual step, online activation, manual request URL, log-only, or deactivation.
 * Static MachineInfo flags set during parsing are read later in that flow, and inside a Kubernetes
 * cluster the auth code is also kept through the Kubernetes helper.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Logging;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Licensing.Crypto;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Alachisoft.NCache.NActivateCommon;
using System.Runtime.InteropServices;
using Alachisoft.NCache.Licensing.RegistryUtil;

namespace Alachisoft.NCache.Activate
{
    using Common = Alachisoft.NCache.NActivateCommon.Common;

    /// <summary>
    /// Holds the command dispatch plus the activation and evaluation flows; all state lives in
    /// locals, ActData and the static MachineInfo flags, not in instance fields.
    /// </summary>
    class NActivate
    {
        /// <summary>
        /// Only args[0] is checked for the evaluation switch, so that switch anywhere else in the
        /// list falls through to Activation and is ignored there.
        /// </summary>
        internal int Run(string[] args)
        {
            if (args.Length > 0 && args[0] == "-RegisterNCacheForEvaluation")
            {
                return RegisterNCacheEvaluation(args);
            }

            return Activation(args);
        }

        /// <summary>
        /// AssemblyResolve callback that loads &lt;simple name&gt;.dll from a platform-specific
        /// folder. Any failure, including a missing file, returns null, which the runtime treats as
        /// "not resolved" and then raises its usual load error.
        /// </summary>
        static internal System.Reflection.Assembly GetAssembly(object sender, ResolveEventArgs args)
	    {
		    try
		    {
			    string path = "";
                // Goes two levels up, to the parent of the folder holding the running assembly;
                // for example, an assembly at /opt/app/bin/x.dll gives /opt/app.
                string execPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).Parent.FullName;
			    // tools/libs is the fallback used only when the OS is neither Windows nor Linux;
			    // the two checks below overwrite it.
			    path = Path.Combine(execPath, "tools", "libs");

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
				    path = Path.Combine(execPath, "service");
			    }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
				    path = Path.Combine(execPath, "lib");
			    }

			    AssemblyName assemblyName = new AssemblyName(args.Name);
			    return System.Reflection.Assembly.LoadFrom(Path.Combine(path, assemblyName.Name + ".dll"));
		    }
		    catch
		    {
			    return null;
		    }
	    }

        /// <summary>
        /// Returns 0 on success and -1 on any validation or runtime failure; exceptions from the
        /// whole flow are caught at the end and reported on the console.
        /// </summary>
        static int Activation(string[] args)
        {
            // The same console logger goes to both the Activation worker and ActData creation, so
            // messages from both reach the console.
            ILogger consoleLogger = CreateConsoleLogger();
            var activation = new Activation(consoleLogger);

            try
            {
                // A null result ends the run before any argument is parsed, with no message of its
                // own.
                ActData actData = ActData.CreateActivationData(consoleLogger);

                if (actData == null)
                    return -1;

                bool ignoreVM = false;  // if argument /i is specified.
                bool createLog = false;  // if argument /log is specified.

                // The first pass only looks for /i and /log and starts at index 1, so neither
                // switch is seen as the first argument. The second pass below starts at 0 and
                // ignores both switches.
                for (int i = 1; i < args.Length; i++)
                {
                    string argument;
                    argument = argument = args[i];
                    if (argument.Equals("/i") || argument.Equals("-i"))
                    {
                        MachineInfo.IgnodeVM = true;
                        ignoreVM = true;
                    }

                    if (argument.Equals("/log") || argument.Equals("-log"))
                    {
                        MachineInfo.CreateLog = true;
                        createLog = true;
                    }
                }
                // The static flags are set explicitly either way, so a value left in MachineInfo
                // earlier in the process does not carry into this run.
                if (!ignoreVM)
                {
                    MachineInfo.IgnodeVM = false;
                }

                if (!createLog)
                {
                    MachineInfo.CreateLog = false;
                }

                // If activation is to be run locally but user is not admin
                if (!ignoreVM && !createLog && !Common.IsAdmin())
                {
                    Console.WriteLine("Activation requires root privileges.");
                    return -1;
                }

                //Default license duration is standard
                string licenseKey = string.Empty;
                // Stays "standard" unless /ld supplies a value, and is always copied onto the
                // product settings further down.
                string licenseDuration = "standard";
                string fname = string.Empty;
                string lname = string.Empty;
                string email = string.Empty;
                string company = string.Empty;
                string authCode = string.Empty;
                string city = string.Empty;
                string state = string.Empty;
                string country = string.Empty;
                string zip = string.Empty;
                string phone = string.Empty;
                string mac = string.Empty;
                // "-1" is the default when /clients is absent, and becomes clientCpus = -1 after
                // conversion.
                string clients = "-1";
                string deploymentName = string.Empty;
                string installType = string.Empty;

                bool isDeactivate = false;

                bool showHelp = false;
                bool showLogo = true;
                bool manual = false;
                bool localActivation = false;
                // Non-empty only when /auth is given. It sends the run to the second manual step
                // before any key or environment checks.
                string sequenceNumber = "";

                //Reading all the arguments and fetching relevant value
                for (int i = 0; i < args.Length; i++)
                {
                    // Each value switch takes the next argument by pre-incrementing i, so the
                    // value is never itself read as a switch. A value switch given last, with
                    // nothing after it, is ignored and keeps its default. Unknown arguments match
                    // no branch and are skipped.
                    string argument = string.Empty;
                    argument = args[i];

                    if (argument.Equals("/k") || argument.Equals("-k"))
                    {
                        if (i + 1 < args.Length)
                        {
                            licenseKey = argument = args[++i];
                        }
                    }

                    else if (argument.Equals("/f") || argument.Equals("-f"))
                    {
                        if (i + 1 < args.Length)
                        {
                            fname = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/l") || argument.Equals("-l"))
                    {
                        if (i + 1 < args.Length)
                        {
                            lname = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/e") || argument.Equals("-e"))
                    {
                        if (i + 1 < args.Length)
                        {
                            email = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/comp") || argument.Equals("/company") || argument.Equals("-comp") || argument.Equals("-company"))
                    {
                        if (i + 1 < args.Length)
                        {
                            company = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/a") || argument.Equals("-a"))
                    {
                        if (i + 1 < args.Length)
                        {
                            authCode = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/city") || argument.Equals("-city"))
                    {
                        if (i + 1 < args.Length)
                        {
                            city = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/s") || argument.Equals("-s"))
                    {
                        if (i + 1 < args.Length)
                        {
                            state = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/c") || argument.Equals("/country") || argument.Equals("-c") || argument.Equals("-country"))
                    {
                        if (i + 1 < args.Length)
                        {
                            country = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/z") || argument.Equals("-z"))
                    {
                        if (i + 1 < args.Length)
                        {
                            zip = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/p") || argument.Equals("-p"))
                    {
                        if (i + 1 < args.Length)
                        {
                            phone = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/d") || argument.Equals("-d"))
                    {
                        isDeactivate = true;
                    }
                    else if (argument.Equals("/?") || argument.Equals("-?") || argument.Equals("-h"))
                    {
                        showHelp = true;
                    }
                    else if (argument.Equals("/nologo") || argument.Equals("-nologo"))
                    {
                        showLogo = false;
                    }
                    else if (argument.Equals("/r") || argument.Equals("-r"))
                    {
                        // /r, /ar and /recurring write straight onto actData during parsing,
                        // unlike the other switches, which are first held in locals.
                        actData.LicenseProperties.Product.Reactivation = true;
                    }
                    else if (argument.Equals("/ld") || argument.Equals("-ld"))
                    {
                        if (i + 1 < args.Length)
                        {
                            licenseDuration = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/ar") || argument.Equals("-ar"))
                    {
                        actData.LicenseProperties.Product.AutoRenewal = true;
                    }
                    else if (argument.Equals("/recurring") || argument.Equals("-recurring"))
                    {
                        actData.LicenseProperties.Product.Recurring = true;
                    }
                    else if (argument.Equals("/auth") || argument.Equals("-auth"))
                    {
                        if (i + 1 < args.Length)
                        {
                            sequenceNumber = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/m") || argument.Equals("-m"))
                    {
                        manual = true;
                    }
                    else if (argument.Equals("/local") || argument.Equals("-local"))
                    {
                        localActivation = true;
                    }
                    else if (argument.Equals("/mac") || argument.Equals("-mac"))
                    {
                        if (i + 1 < args.Length)
                        {
                            mac = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/environment") || argument.Equals("/v") || argument.Equals("-environment") || argument.Equals("-v"))
                    {
                        if (i + 1 < args.Length)
                        {
                            deploymentName = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/installtype") || argument.Equals("-installtype"))
                    {
                        if (i + 1 < args.Length)
                        {
                            installType = argument = args[++i];
                        }
                    }
                    else if (argument.Equals("/clients") || argument.Equals("/n") || argument.Equals("-clients") || argument.Equals("-n"))
                    {
                        if (i + 1 < args.Length)
                        {
                            clients = argument = args[++i];
                        }
                    }
                }

                // The logo is skipped with /nologo and also whenever auto-renewal was requested.
                if (showLogo && !actData.LicenseProperties.Product.AutoRenewal)
                {
                    Helper.PrintLogo();
                }

                // Help ends the run with 0 before any validation, so /? works even without a key.
                if (showHelp)
                {
                    Helper.PrintUsage();
                    return 0;
                }

                // This path needs no license key or environment name, because it returns before
                // those checks.
                if (sequenceNumber.Length > 0)
                {
                    activation.ManualActivateStep2(sequenceNumber, actData);
                    //saving the authcode to ETCD, so that if later on in Kubernetes environment the ncconfig.ncconf gets deleted, we have a fallback.
                    Kubernetes kubernetes = new Kubernetes();
                    // Inside a cluster the code given with /auth is also kept through
                    // SaveAuthcodeToETCD, so later runs in the Kubernetes branch below can reuse
                    // it.
                    if (kubernetes.IsRunningInKubernetes && kubernetes != null)
                    {
                        kubernetes.SaveAuthcodeToETCD(sequenceNumber);
                    }
                    Console.WriteLine(Environment.NewLine);
                    return 0;
                }

                // An empty key fails for activation and deactivation alike.
                if (licenseKey.Length == 0)
                {
                    Console.WriteLine(Environment.NewLine + Common.EMPTY_KEY_ERROR + Environment.NewLine);
                    return -1;
                }

                // Activation keys must be exactly 24 characters; for example, a 23-character key
                // prints INVALID_KEY_ERROR and returns -1.
                if (!isDeactivate && licenseKey.Length != 24)//Key length must be 24 characters.
                {
                    Console.WriteLine(Environment.NewLine + Common.INVALID_KEY_ERROR + Environment.NewLine);
                    return -1;
                }

                // Deactivation first requires an auth code already present in the loaded
                // activation data. Without one it returns -1 without printing anything, and only
                // then is the 24-character key length enforced.
                if (isDeactivate)
                {
                    //Auth code can not be empty
                    if (string.IsNullOrEmpty(actData.LicenseProperties.UserInfo.AuthCode))
                        return -1;

                    if (licenseKey.Length != 24)
                    {
                        Console.WriteLine("{0}Invalid license key.{0}", Environment.NewLine);
                        return -1;
                    }
                }

                if (!isDeactivate)
                {
                    // An environment name (/environment or /v) is mandatory for activation only;
                    // for deactivation it is optional.
                    if (string.IsNullOrEmpty(deploymentName))
                    {
                        Console.WriteLine(Environment.NewLine + Common.EMPTY_ENVIRONMENT_ERROR + Environment.NewLine);
                        return -1;
                    }

                    if (!Common.IsValidEnvironmentName(deploymentName))
                    {
                        Console.WriteLine(Environment.NewLine + Common.INVALID_ENVIRONMENT_ERROR + Environment.NewLine);
                        return -1;
                    }

                    actData.LicenseProperties.UserInfo.LicenseKey = licenseKey;
                }
                else
                {
                    // For deactivation the key always becomes DeactivateCode, but it replaces the
                    // stored LicenseKey only when HourlyLicenseKeyFetcher does not report it as
                    // null.
                    if (!HourlyLicenseKeyFetcher.isLicenseKeyNull(licenseKey))
                    {
                        actData.LicenseProperties.UserInfo.LicenseKey = licenseKey;
                    }

                    actData.LicenseProperties.UserInfo.DeactivateCode = licenseKey;
                }

                if (!string.IsNullOrEmpty(deploymentName))
                {
                    actData.LicenseProperties.DeploymentInfo.Name = deploymentName;
                }

                if (!string.IsNullOrEmpty(installType))
                {
                    actData.LicenseProperties.Product.InstallTypeAsEnv = installType;
                }

                int clientCpus = -1;
                // For example, /clients 8 gives 8, while /clients eight makes Convert.ToInt32
                // throw FormatException and the method returns -1. An empty string leaves -1 in
                // place.
                try
                {
                    if (!string.IsNullOrEmpty(clients))
                        clientCpus = Convert.ToInt32(clients);

                }
                catch (Exception ex)
                {
                    Console.WriteLine("Client Cpus must be a valid integer.");
                    return -1;
                }

                actData.LicenseProperties.DeploymentInfo.ClientCpus = clientCpus;

                if (!string.IsNullOrEmpty(licenseDuration))
                {
                    actData.LicenseProperties.Product.LicenseDuration = licenseDuration;
                }

                // Each user field is copied only when non-empty, so values already loaded into
                // actData are kept for any switch not given.
                if (!string.IsNullOrEmpty(fname))
                {
                    actData.LicenseProperties.UserInfo.FirstName = fname;
                }
                if (!string.IsNullOrEmpty(lname))
                {
                    actData.LicenseProperties.UserInfo.LastName = lname;
                }
                // Email is not applied on deactivation, even when -e is passed.
                if (!isDeactivate && !string.IsNullOrEmpty(email))
                {
                    actData.LicenseProperties.UserInfo.Email = email;
                }

                if (!string.IsNullOrEmpty(company))
                {
                    actData.LicenseProperties.UserInfo.Company = company;
                }
                if (!string.IsNullOrEmpty(city))
                {
                    actData.LicenseProperties.UserInfo.City = city;
                }
                if (!string.IsNullOrEmpty(state))
                {
                    actData.LicenseProperties.UserInfo.State = state;
                }
                if (!string.IsNullOrEmpty(country))
                {
                    actData.LicenseProperties.UserInfo.Country = country;
                }

                if (!string.IsNullOrEmpty(zip))
                {
                    actData.LicenseProperties.UserInfo.Zip = zip;
                }
                if (!string.IsNullOrEmpty(phone))
                {
                    actData.LicenseProperties.UserInfo.Phone = phone;
                }

                if (!string.IsNullOrEmpty(mac))
                {
                    // The MAC is lower-cased before it goes into the static MachineInfo.StaticMac,
                    // so "AA:BB" and "aa:bb" end up the same.
                    MachineInfo.StaticMac = mac.ToLower();
                }
                string logFile = null;
                // Activation branch: automatic (online, Kubernetes-aware, or log-only) unless /m
                // asks for the manual request URL.
                if (!isDeactivate)
                {
                    if (!manual)
                    {
                        // With /log, no activation is attempted; the data is only written out as
                        // linear text in the else branch.
                        if (!MachineInfo.CreateLog)
                        {
                            Kubernetes kubernetes = new Kubernetes();
                            // Inside a cluster, an auth code kept by an earlier run is reused
                            // instead of contacting the server again.
                            if (kubernetes.IsRunningInKubernetes && kubernetes != null)
                            {
                                string authcode = string.Empty;
                                string email1 = string.Empty;
                                // A failed read counts as "nothing stored", so a missing auth code
                                // or email sends the run to a fresh activation rather than ending
                                // it with an error.
                                try
                                {
                                    authcode = kubernetes.GetActivationInfoFromETCD();
                                }
                                catch
                                {
                                    authcode = string.Empty;
                                }
                                try
                                {
                                    email1 = kubernetes.GetEmailFromETCD();
                                }
                                catch
                                {
                                    email1 = string.Empty;
                                }
                                // A stored auth code is reused through ManualActivateStep2 unless
                                // /r requested reactivation, which always goes to the else branch.
                                if (authcode != string.Empty && !actData.LicenseProperties.Product.Reactivation)
                                {
                                    activation.ManualActivateStep2(authcode, actData);
                                    kubernetes.SaveEmailToETCD(email1);
                                }
                                else
                                {
                                    // With /local this branch does no activation but still returns
                                    // 0.
                                    if (!localActivation)
                                    {
                                        activation.Activate(actData, out logFile);
                                        // The registry is reloaded after Activate so that RegUtil
                                        // reflects the state after activation. Its auth code is
                                        // then kept for the next run in the cluster.
                                        RegUtil.LoadRegistry();
                                        authcode = RegUtil.LicenseProperties.UserInfo.AuthCode;
                                        kubernetes.SaveAuthcodeToETCD(authcode);
                                    }
                                    // Returns directly, skipping the trailing blank line printed
                                    // at the end of the method.
                                    return 0;
                                }
                                //saving the authcode to ETCD, so that if later on in Kubernetes environment the ncconfig.ncconf gets deleted, we have a fallback.
                                kubernetes.SaveAuthcodeToETCD(authcode);
                                kubernetes.SaveEmailToETCD(email1);
                            }
                            else
                            {
                                // Outside a cluster the online activation runs with no auth-code
                                // bookkeeping.
                                activation.Activate(actData, out logFile);
                            }
                        }
                        else
                        {
                            // Log-only activation: the collected data is written out as linear
                            // text instead of being sent anywhere.
                            actData.ToLinearText();
                            Console.WriteLine("{0}{0}Activation data is successfully logged.", Environment.NewLine);
                        }
                    }
                    else
                    {

                        // Manual step 1 returns a request URL for the user to open elsewhere. The
                        // data is saved before the URL is printed, and a later run with /auth
                        // completes the step.
                        string codeUrl = activation.ManualActivateStep1(actData);
                        actData.Save();

                        Console.WriteLine(@"Following is an ""Activation Request Code URL"" generated according to the licensing details specified.");

                        Console.WriteLine(Environment.NewLine);
                        Console.WriteLine(codeUrl);
                        Console.WriteLine(Environment.NewLine);

                        return 0;
                    }
                }
                else
                {
                    // Marked as deactivation before either deactivation call, so ActData carries
                    // that state into Deactivate, ManualDeactivate or the log output.
                    actData.IsDeactivation = true;
                    if (!manual)
                    {
                        if (!MachineInfo.CreateLog)
                        {
                            // After an automatic deactivation inside a cluster, the stored auth
                            // code is removed so later runs will not reuse it.
                            activation.Deactivate(actData);
                            Kubernetes kubernetes = new Kubernetes();
                            if (kubernetes.IsRunningInKubernetes && kubernetes != null)
                            {
                                kubernetes.RemoveAuthcodeFromETCD();
                            }
                        }
                        else
                        {
                            // Log-only deactivation loads the stored data first, so the text
                            // written out reflects what is on record merged with this run's
                            // switches.
                            actData.Load();
                            actData.ToLinearText();
                            Console.WriteLine("{0}{0}Activation data is successfully logged.", Environment.NewLine);
                        }
                    }
                    else
                    {
                        // Manual deactivation returns a URL. The data is saved, and the stored
                        // auth code is dropped in a cluster before the URL is printed.
                        string codeUrl = activation.ManualDeactivate(actData);
                        actData.Save();
                        Kubernetes kubernetes = new Kubernetes();
                        if (kubernetes.IsRunningInKubernetes && kubernetes != null)
                        {
                            kubernetes.RemoveAuthcodeFromETCD();
                        }
                        // The printed instructions differ for cloud and on-premises activations,
                        // chosen from the IsCloudActivation flag on actData.
                        if (actData.IsCloudActivation)
                        {
                            Console.WriteLine(Common.MANUAL_CLOUD_DEACTIVATION_MESSAGE);
                        }
                        else
                        {
                            Console.WriteLine(Common.MANUAL_ONPREM_DEACTIVATION_MESSAGE);
                        }

                        Console.WriteLine(Environment.NewLine);
                        Console.WriteLine(codeUrl);
                        Console.WriteLine(Environment.NewLine);

                        return 0;
                    }
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine(ErrorMessages.GetErrorMessage(15003));
                return -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }
            // Only the automatic and log-only flows that do not return early reach this point and
            // finish with a blank line and 0.
            Console.WriteLine("");
            return 0;
        }

        private static ILogger CreateConsoleLogger()
        {
            return new ConsoleLogger();
        }

        /// <summary>
        /// Stores an evaluation key with optional user details and prints the result of
        /// Common.RegisterNCacheEvaluation. It returns -1 only when the key or the -EvaluationKey
        /// switch is missing.
        /// </summary>
        private static int RegisterNCacheEvaluation(string[] args)
        {
            string email = string.Empty;
            string trialKey = string.Empty;
            string fname = string.Empty;
            string lname = string.Empty;
            string offlineEvalKey = string.Empty;
            string company = string.Empty;
            var isTrial = false;

            //reading all the arguments and fetching relevant value
            for (int i = 0; i < args.Length; i++)
            {
                // Value switches take the next argument as in Activation. The -EvaluationKey
                // switch takes no value and only marks the run as a trial.
                string argument = string.Empty;
                argument = args[i];

                if (argument.Equals("/k") || argument.Equals("-k"))
                {
                    if (i + 1 < args.Length)
                    {
                        trialKey = argument = args[++i];
                    }
                }
                if (argument.Equals("/o") || argument.Equals("-o"))
                {
                    if (i + 1 < args.Length)
                    {
                        offlineEvalKey = argument = args[++i];
                    }
                }
                else if (argument.Equals("/f") || argument.Equals("-f"))
                {
                    if (i + 1 < args.Length)
                    {
                        fname = argument = args[++i];
                    }
                }
                else if (argument.Equals("/l") || argument.Equals("-l"))
                {
                    if (i + 1 < args.Length)
                    {
                        lname = argument = args[++i];
                    }
                }
                else if (argument.Equals("/e") || argument.Equals("-e"))
                {
                    if (i + 1 < args.Length)
                    {
                        email = argument = args[++i];
                    }
                }
                else if (argument.Equals("/comp") || argument.Equals("/company") || argument.Equals("-comp") || argument.Equals("-company"))
                {
                    if (i + 1 < args.Length)
                    {
                        company = argument = args[++i];
                    }
                }
                else if (argument.Equals("-EvaluationKey"))
                {
                    isTrial = true;
                }
            }

            // Both a /k value and the -EvaluationKey switch are required; for example, "-k X"
            // alone prints the error and returns -1.
            if (string.IsNullOrEmpty(trialKey) || !isTrial)
            {
                Console.WriteLine("{0}Evaluation Key must be specified.{0}", Environment.NewLine);
                return -1;
            }

            // Decode evaluation key to get email address

            var decodedString = NCCryptoCode.Decode(trialKey);
            // The decoded key is split on ':' and its second field becomes the email, so any -e
            // value is replaced by the one carried in the key.
            email = decodedString.ToString().Split(':')[1];

            // No logger is passed here, unlike in Activation.
            var actData = ActData.CreateActivationData(null);

            // The trial key is always stored. The other user fields are set only when non-empty,
            // so existing values are kept for missing switches.
            actData.LicenseProperties.UserInfo.TrialKey = trialKey;

            if (!string.IsNullOrEmpty(fname))
            {
                actData.LicenseProperties.UserInfo.FirstName = fname;
            }

            if (!string.IsNullOrEmpty(lname))
            {
                actData.LicenseProperties.UserInfo.LastName = lname;
            }
            if (!string.IsNullOrEmpty(email))
            {
                actData.LicenseProperties.UserInfo.Email = email;
            }

            if (!string.IsNullOrEmpty(company))
            {
                actData.LicenseProperties.UserInfo.Company = company;
            }

            // The data is saved before registration, so the trial key and user details are stored
            // whatever RegisterNCacheEvaluation returns.
            actData.Save();

            Console.WriteLine(Common.RegisterNCacheEvaluation(trialKey, email, fname, lname, company, actData, false));

            return 0;
        }
    }

    /// <summary>
    /// Process entry point. It only wires assembly resolution and hands the arguments to NActivate.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The handler is attached before Run, so assemblies first needed during activation can
            // be resolved through it; loads that happen before this line are not covered.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler.DeployAssemblyHandler);

            new NActivate().Run(args);
        }
    }
}

namespace Alachisoft.NCache.NActivate.CommandLineUtility
{
    /// <summary>
    /// Argument holder whose constructor only guards against a null or empty argument array and
    /// keeps nothing.
    /// </summary>
    class CommandLineArguments
    {
        internal CommandLineArguments(string[] args)
        {
            // Throws a plain Exception for both null and zero-length input, so callers cannot tell
            // the two cases apart.
            if (args == null || args.Length == 0)
            {
                throw new Exception("Invalid Command Line Arguments!");
            }
        }
    }
}
