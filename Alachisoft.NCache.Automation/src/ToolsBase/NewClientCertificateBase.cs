/*
 * Issues a TLS client certificate as a PowerShell cmdlet. It first checks that a server node was
 * named, resolves the output file and refuses to overwrite an existing one without -Force, and
 * reads over the management RPC the email address that node is registered to. That email and the
 * signing-service URL go to ClientCertificateProvisioningService; its asynchronous result is
 * awaited synchronously and written to disk by TlsCertificateFileWriter. The file's permissions
 * are then narrowed, or guidance is printed on Windows, and next steps are shown.
 * ValidateParameters must run before the write because it fills _resolvedPath, and the email
 * lookup is cached so the node is contacted once per run.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Threading.Tasks;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.TLS;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Exposed as New-NCacheTlsCertificate; all the work is started from BeginProcessing, so it
    /// runs once per invocation.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "NCacheTlsCertificate")]
    public class NewClientCertificateBase : ClientCertificateParameters, IConfiguration
    {
        /// <summary>
        /// Maximum time waited for a management connection to a cache server.
        /// </summary>
        private const int ServerConnectTimeoutSeconds = 30;

        /// <summary>
        /// Full target file path, set by ValidateParameters and then read by the write, permission
        /// and next-steps steps; it is null until validation has run.
        /// </summary>
        private string _resolvedPath;
        /// <summary>
        /// Lookup cache: null means not yet attempted, while an empty string means the lookup ran
        /// and either found nothing or failed, so a failed lookup is not retried in the same run.
        /// </summary>
        private string _registeredEmail;
        /// <summary>
        /// Set only when the RPC lookup throws, so ValidateParameters can tell a connection or
        /// credential failure apart from a server that has no registration.
        /// </summary>
        private string _emailLookupError;

        protected override void BeginProcessing()
        {
            try
            {
                // Registered before any NCache type is used below, so assembly loads triggered by
                // the rest of the command go through Util.AssemblyResolver.GetAssembly.
                AppDomain.CurrentDomain.AssemblyResolve += Util.AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "New-NCacheTlsCertificate";
                GenerateClientCertificate();
            }
            catch (Exception ex)
            {
                // Exceptions not handled inside GenerateClientCertificate are reported here
                // instead of propagating to the PowerShell host.
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// Validates the supplied parameters and resolves whether a certificate can be issued. 
        /// </summary>
        /// <returns>A bool indicating whether the command can proceed.</returns>
        public bool ValidateParameters()
        {
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            // Checked first because the email lookup further down needs a server name.
            if (string.IsNullOrWhiteSpace(Server))
            {
                OutputProvider.WriteErrorLine(
                    "Server is required. Specify an NCache server node with -Server; the certificate is issued against the account that server is registered to.");
                return false;
            }

            // For example, an empty -Path gives AppUtil.ClientCertsDir joined with
            // AppUtil.CLIENT_PEM, and an existing directory gets AppUtil.CLIENT_PEM appended.
            _resolvedPath = ResolveCertificatePath(Path);

            // With -Force an existing file is replaced by the newly issued certificate.
            if (File.Exists(_resolvedPath) && !Force.IsPresent)
            {
                OutputProvider.WriteErrorLine(
                    $"A certificate already exists at '{_resolvedPath}'. Use -Force to replace it." +
                    $"{Environment.NewLine}Replacing it issues a new key pair, so any client still using the old file must be updated.");
                return false;
            }

            // This call contacts the server and caches the result. _emailLookupError is preferred
            // in the message because it holds the connection cause; without it, the node answered
            // but has no registration.
            if (string.IsNullOrWhiteSpace(GetRegisteredEmail()))
            {
                OutputProvider.WriteErrorLine(
                    _emailLookupError ??
                    $"No registered email address was found on server '{Server.Trim()}'. The signing service issues certificates against the account NCache is registered to, so register that server (Register-NCache / Register-NCacheEvaluation) before generating a client certificate.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Obtains a client certificate from the signing service and writes it to disk.
        /// </summary>
        public void GenerateClientCertificate()
        {
            if (!ValidateParameters())
                return;

            // GetRegisteredEmail returns the value cached during validation here, so the node is
            // not contacted a second time.
            var provisioningService = new ClientCertificateProvisioningService(
                GetRegisteredEmail(), ResolveSigningServiceUrl(), null);

            ProvisioningResult result;
            try
            {
                // GetAwaiter().GetResult() blocks until provisioning finishes and rethrows the
                // original exception rather than an AggregateException, so ex.Message below is the
                // real cause.
                result = Task.Run(() => provisioningService.ProvisionClientCertificateAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Returning here means nothing is written to disk, because the write step is never
                // reached.
                OutputProvider.WriteErrorLine(
                    $"Failed to obtain a client certificate from the signing service. Error: {ex.Message}");
                return;
            }

            try
            {
                Task.Run(() => TlsCertificateFileWriter.SaveClientCertificate(_resolvedPath, result))
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Access-denied failures are recognised only by this phrase in the exception
                // message; any other failure gets the generic message with the raw error.
                if (ex.Message.Contains("is denied"))
                {
                    OutputProvider.WriteErrorLine(
                        $"Access was denied while writing '{_resolvedPath}'. Please run this command with administrative privileges, or pass -Path pointing at a location you can write to.");
                }
                else
                {
                    OutputProvider.WriteErrorLine(
                        $"Failed to write the client certificate to '{_resolvedPath}'. Error: {ex.Message}");
                }
                return;
            }

            // Permissions and next steps are reached only after a successful write, since every
            // failure above returns first.
            OutputProvider.WriteLine($"\nClient certificate generated at: {_resolvedPath}");
            RestrictAccess(_resolvedPath);
            PrintNextSteps(_resolvedPath);
        }

        /// <summary>
        /// Resolves -Path to the exact file the certificate is written to. A value pointing at an existing directory, or one that looks like one, has the standard certificate name appended.
        /// </summary>
        private string ResolveCertificatePath(string suppliedPath)
        {
            // Null, empty or whitespace-only input falls back to the standard client certificate
            // location.
            if (string.IsNullOrWhiteSpace(suppliedPath))
                return System.IO.Path.Combine(AppUtil.ClientCertsDir, AppUtil.CLIENT_PEM);

            // GetFullPath resolves a relative value against the process's current directory.
            var fullPath = System.IO.Path.GetFullPath(suppliedPath.Trim());

            // The value is treated as a directory when it exists as one, ends in either separator
            // character, or has no extension. So 'out/client' becomes out/client joined with
            // AppUtil.CLIENT_PEM, while 'out/client.pem' is used as given.
            if (Directory.Exists(fullPath) || suppliedPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                suppliedPath.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                string.IsNullOrEmpty(System.IO.Path.GetExtension(fullPath)))
            {
                return System.IO.Path.Combine(fullPath, AppUtil.CLIENT_PEM);
            }

            return fullPath;
        }

        /// <summary>
        /// Restricts access to the generated file to the owner only; on Windows, prints guidance for doing so instead.
        /// </summary>
        private void RestrictAccess(string path)
        {
            // On Windows no ACL change is made; only an icacls command is printed for the user to
            // run.
            if (OperatingSystem.IsWindows())
            {
                OutputProvider.WriteLine(
                    $"\nThe private key in this file is not encrypted. Restrict it to the account that runs your client application, for example:\n" +
                    $"    icacls \"{path}\" /inheritance:r /grant \"<account running the client app>:R\" /grant \"Administrators:F\"");
                return;
            }

            try
            {
                // Owner read and write with no group or other bits is mode 600.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                OutputProvider.WriteLine("File permissions set to 600 (owner read/write only).");
            }
            catch (Exception ex)
            {
                // A permission failure is reported but not fatal; the certificate stays on disk
                // and the next steps still print.
                OutputProvider.WriteErrorLine(
                    $"The certificate was written but its permissions could not be restricted: {ex.Message}\n" +
                    $"The private key in this file is not encrypted — run 'chmod 600 {path}' and give it an owner " +
                    "that matches the account running your client application.");
            }
        }

        private void PrintNextSteps(string path)
        {
            OutputProvider.WriteLine("\nNext steps:");
            OutputProvider.WriteLine(
                $"• Set \"tlscertpath\" in the \"cache\" section of the client application's appsettings.json to '{path}'.");
            OutputProvider.WriteLine("• Enable mutual TLS on the cache servers with Enable-NCacheTLS -UseMutualTls.");
            OutputProvider.WriteLine(
                "• Keep the file readable only by the account that runs the client application, and do not copy it into source control or an application package.");
        }

        /// <summary>
        /// Reads the email address the server node is registered to through the management RPC.
        /// </summary>
        /// <returns>The registered email address, or an empty string if it could not be read. <see cref="_emailLookupError"/> carries the reason when it was a connection or lookup failure rather than an absent registration.</returns>
        private string GetRegisteredEmail()
        {
            // Any non-null value, even an empty one, ends the lookup, so ValidateParameters and
            // GenerateClientCertificate share one RPC round trip.
            if (_registeredEmail != null)
                return _registeredEmail;

            var server = Server.Trim();
            NCacheRPCService rpcService = new NCacheRPCService(server);
            try
            {
                // Waits up to ServerConnectTimeoutSeconds, 30 seconds, for the management
                // connection.
                var cacheServer = rpcService.GetCacheServer(TimeSpan.FromSeconds(ServerConnectTimeoutSeconds), true);
                if (cacheServer == null)
                    throw new Exception("the NCache service did not respond");

                // Without a user id, the overload without credentials is used; otherwise the user
                // id and password are encrypted with EncryptionUtil before the call.
                var licenseInfo = string.IsNullOrEmpty(UserId)
                    ? cacheServer.GetServerLicenseInfo(false)
                    : cacheServer.GetServerLicenseInfo(EncryptionUtil.Encrypt(UserId), EncryptionUtil.Encrypt(Password), false);

                // A null license info or email becomes an empty string, which ValidateParameters
                // reports as an unregistered server.
                _registeredEmail = licenseInfo?.Email?.Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Set to empty rather than left null so that the failure is cached as well.
                _registeredEmail = string.Empty;
                // The hint about -Credentials is appended only when no user id was supplied.
                _emailLookupError =
                    $"Could not read the registration of NCache server '{server}': {ex.Message}. " +
                    "Make sure the NCache service is running on that node and reachable on its management port" +
                    (string.IsNullOrEmpty(UserId) ? ", and pass -Credentials if node security is enabled on it." : ".");
            }
            finally
            {
                // Dispose errors are swallowed so they cannot replace the lookup result or its
                // recorded error.
                try { rpcService.Dispose(); }
                catch (Exception) { }
            }

            return _registeredEmail;
        }

        /// <summary>
        /// Returns the signing service endpoint used to obtain client certificates.
        /// </summary>
        private static string ResolveSigningServiceUrl()
        {
            return $"{AppUtil.GetHost()}/services/enabletls.php";
        }

        /// <summary>
        /// Creates a logger, or returns null if it cannot be initialized.
        /// </summary>
        private NCacheLogger CreateLogger()
        {
            try
            {
                var logger = new NCacheLogger();
                logger.Initialize(LoggerNames.AutomationCommand, false, false);
                return logger;
            }
            catch (Exception)
            {
                // Initialization failures yield null, so any caller has to cope with having no
                // logger.
                return null;
            }
        }

        /// <summary>
        /// Lets CommandLineArgumentParser fill this command's parameter properties from a string
        /// array; the instance is passed by reference as object.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object obj = this;
            CommandLineArgumentParser.CommandLineParser(ref obj, args);
        }
    }
}
