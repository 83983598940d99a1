/*
 * Builds a client configuration block for a cache in JSON or XML form, then prints it or merges it
 * into a file. BeginProcessing sets up assembly resolution and PowerShell output and calls
 * GetClientConnectionString. That method validates the parameters, builds an Options object from
 * them and hands it to ClientAppSettingsGenerator. The format comes from -Format when given, and
 * otherwise from whether -Path ends in ".config". Validation and BuildOptions both call
 * CleanServers, so both work from the same address list, and no connection to a cache server is
 * made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tools.Common;
using Options = Alachisoft.NCache.Management.ClientAppSettingsGenerator.Options;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Cmdlet that generates the client configuration block for a cache. The configuration is printed to
    /// the console, or merged into an appsettings.json / web.config file when -Path is given.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, CmdletNouns.ClientConnectionString)]
    public class GetClientConnectionStringBase : GetClientConnectionStringParameters, IConfiguration
    {
        /// <summary>
        /// Set as Options.EndpointType when the endpoint type is LoadBalancer; otherwise an empty
        /// string is used.
        /// </summary>
        private const string LoadBalancerEndpoint = "load-balancer";

        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            // The parser takes a ref object, so this instance is passed through an object
            // variable, and it fills the cmdlet's parameter properties from args.
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);

                TOOLNAME = "Get-ClientConnectionString";
                GetClientConnectionString();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }

        public bool ValidateParameters()
        {
            // The checks run in order and the first failure stops validation.
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            // Example: -Server "a, b","" gives [a, b], a count of 2.
            List<string> servers = CleanServers();
            if (servers.Count == 0)
            {
                OutputProvider.WriteErrorLine("Error: No server address specified. Specify -Server.");
                return false;
            }

            // With a load balancer exactly one address is allowed, so "-Server lb1,lb2" fails with
            // a count of 2.
            if (IsLoadBalancer() && servers.Count != 1)
            {
                OutputProvider.WriteErrorLine("Error: Behind a load balancer -Server must be the load balancer's address only.");
                return false;
            }

            // Credentials given together with -UseGmsa only raise a warning, validation still
            // passes, and BuildOptions leaves them out.
            if (UseGmsa.IsPresent)
            {
                // gMSA takes the Windows identity at runtime; explicit user/password are not written.
                if (!string.IsNullOrEmpty(UserId) || !string.IsNullOrEmpty(Password))
                    OutputProvider.WriteWarning("gMSA authentication replaces user credentials; -UserId / -Password are not written.");
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        /// <summary>
        /// Generates the client configuration and prints it, or writes it to the file given by -Path.
        /// </summary>
        public void GetClientConnectionString()
        {
            try
            {
                // Validation sits inside the try, so an exception from validation, generation or
                // file I/O prints only its message.
                if (!ValidateParameters()) return;

                Options options = BuildOptions();
                bool xml = IsXml();

                // With no -Path the block is printed with instructions for where to paste it; with
                // -Path it is merged into that file instead.
                if (string.IsNullOrEmpty(Path))
                {
                    OutputProvider.WriteLine(xml
                        ? "Add the following to the <configuration> element of the app.config / web.config of your client application:"
                        : "Add the following section to the appsettings.json of your client application:");
                    OutputProvider.WriteLine(Environment.NewLine);

                    OutputProvider.WriteLine(ClientAppSettingsGenerator.Generate(options,
                        xml ? ClientAppSettingsGenerator.Format.Xml : ClientAppSettingsGenerator.Format.Json));
                    OutputProvider.WriteLine(Environment.NewLine);
                }
                else
                {
                    WriteToFile(options, xml);
                }
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: {0}", ex.Message);
            }
        }

        private bool IsLoadBalancer()
        {
            return EndpointType == ClientEndpointType.LoadBalancer;
        }

        private bool IsXml()
        {
            // An explicit -Format wins over the file extension, e.g. "-Format Json -Path
            // web.config" writes JSON through MergeIntoAppSettings. Without -Format, "-Path
            // web.config" gives XML, while "-Path appsettings.json" or no path at all gives JSON.
            if (Format.HasValue)
                return Format.Value == ClientConfigurationFormat.Xml;

            return !string.IsNullOrEmpty(Path) && Path.EndsWith(".config", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits the -Server arguments on commas, trims whitespace and drops empty entries, so both
        /// -Server a,b and -Server a, b are accepted.
        /// </summary>
        private List<string> CleanServers()
        {
            // A null Server gives an empty list, which ValidateParameters reports as no server
            // address.
            List<string> result = new List<string>();
            if (Server == null) return result;

            // Example: the entries "a,b", "  " and " c " give [a, b, c]; the whitespace-only entry
            // is skipped whole.
            foreach (string entry in Server)
            {
                if (string.IsNullOrWhiteSpace(entry)) continue;

                foreach (string part in entry.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(part)) result.Add(part.Trim());
                }
            }
            return result;
        }

        private Options BuildOptions()
        {
            // EnsureLoaded must run before the initializer reads ServiceConfiguration.Port, which
            // replaces any Port of 0 or less.
            ServiceConfiguration.EnsureLoaded();
            Options options = new Options
            {
                CacheName = CacheName,
                Servers = CleanServers(),
                Port = Port > 0 ? Port : ServiceConfiguration.Port,
                EndpointType = IsLoadBalancer() ? LoadBalancerEndpoint : string.Empty,
                TLSCertPath = CustomCertificatePath,
                UseGmsa = UseGmsa.IsPresent,
                Flat = Flat.IsPresent
            };

            // If either UserId or Password was supplied on this cmdlet, both are taken from it;
            // otherwise both are read through a ParameterBase reference, which reaches the
            // ParameterBase members.
            if (!UseGmsa.IsPresent)
            {
                ParameterBase parameterBase = this;
                bool suppliedDirectly = !string.IsNullOrEmpty(UserId) || !string.IsNullOrEmpty(Password);

                options.UserId = suppliedDirectly ? UserId : parameterBase.UserId;
                options.Password = suppliedDirectly ? Password : parameterBase.Password;
            }

            return options;
        }

        private void WriteToFile(Options options, bool xml)
        {
            // When the file does not exist, the merge starts from null and the file is created by
            // the write below.
            string existing = File.Exists(Path) ? File.ReadAllText(Path) : null;

            string updated;
            if (xml)
            {
                updated = ClientAppSettingsGenerator.MergeIntoAppConfig(existing, options);
            }
            else
            {
                // Only JSON output is checked, and "//" anywhere in the text, even inside a string
                // value, triggers the warning.
                if (!string.IsNullOrWhiteSpace(existing) && existing.Contains("//"))
                    OutputProvider.WriteWarning("Comments in the existing file are not preserved when it is rewritten.");

                updated = ClientAppSettingsGenerator.MergeIntoAppSettings(existing, options);
            }

            // The whole file is replaced with the merged text.
            File.WriteAllText(Path, updated);
            OutputProvider.WriteLine("Client configuration for cache '{0}' written to '{1}'.", CacheName, Path);
            OutputProvider.WriteLine(Environment.NewLine);
        }
    }
}
