/*
 * Implements the Enable-NCacheTLS cmdlet, which turns on TLS either on the local machine or on a
 * comma-separated list of nodes. RegisterTLS validates the protocol and certificate options, asks
 * for confirmation to restart components, applies the settings through ApplyTLSConfiguration,
 * restarts the affected nodes and prints certificate guidance. With a node list, each node is
 * reached through its own RPC service; without one, the local machine is configured directly
 * through TLSRegistrationHelper. The out flag and the returned node list from
 * ApplyTLSConfiguration together decide which nodes get restarted.
 */
using System;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Tools.Common;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsLifecycle.Enable, "NCacheTLS")]
    public class SetTLSBase : TLSConfigurationParameters, IConfiguration
    {

        private NCacheRPCService NCache = new NCacheRPCService("");

        private ICacheServer cacheServer;

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Util.AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Enable-NCacheTLS";
                RegisterTLS();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }


        /// <summary>
        /// Unlike the later checks, the logo prints first, so it appears even when validation
        /// fails.
        /// </summary>
        public bool ValidateParameters()
        {
            Util.ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            if (string.IsNullOrEmpty(ProtocolVersion))
            {
                OutputProvider.WriteErrorLine("Protocol version is not provided.", Environment.NewLine);
                return false;
            }

            // Mutual TLS needs a client certificate path; the certificate password stays optional.
            if (UseMutualTls && string.IsNullOrEmpty(TlsCertPath))
            {
                OutputProvider.WriteErrorLine("-TlsCertPath is required when enabling mutual TLS with -UseMutualTls. Specify the client certificate with -TlsCertPath, and its password with -TlsCertPassword if the private key is encrypted.");
                return false;
            }

            // Surrounding whitespace and quotes are stripped first, so a quoted input such as
            // "C:\certs\" trims to C:\certs\ and is rejected as a directory.
            if (!string.IsNullOrWhiteSpace(CustomCertificatePath))
            {
                var trimmedCustomCertificatePath = CustomCertificatePath.Trim().Trim('"');
                if (trimmedCustomCertificatePath.EndsWith("\\") || trimmedCustomCertificatePath.EndsWith("/"))
                {
                    OutputProvider.WriteErrorLine(
                        $"The custom certificate path '{trimmedCustomCertificatePath}' is a directory, not a PEM file. " +
                        "Specify the full path of the PEM file.");
                    return false;
                }
            }

            // Only tls12, tls13 and auto pass, in any letter case; the dotted forms tls1.2 and
            // tls1.3 get a hint naming the accepted spelling.
            if (!ProtocolVersion.Equals("tls12", StringComparison.OrdinalIgnoreCase)
                && !ProtocolVersion.Equals("tls13", StringComparison.OrdinalIgnoreCase)
                && !ProtocolVersion.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                if (ProtocolVersion.Equals("tls1.2", StringComparison.OrdinalIgnoreCase))
                {
                    OutputProvider.WriteErrorLine("Invalid value for " +
                        "ProtocolVersion. Use 'tls12' instead of 'tls1.2'.");
                }
                else if (ProtocolVersion.Equals("tls1.3", StringComparison.OrdinalIgnoreCase))
                {
                    OutputProvider.WriteErrorLine("Invalid value for " +
                        "ProtocolVersion. Use 'tls13' instead of 'tls1.3'.");
                }
                else
                {
                    OutputProvider.WriteErrorLine("Invalid value for " +
                        "ProtocolVersion. Accepted values are: " +
                        "'tls12', 'tls13'  or 'auto'.");
                }
                return false;
            }

            return true;
        }

        public void RegisterTLS()
        {
            ArrayList Servers = null;

            if (!ValidateParameters())
            {
                return;
            }

            // The notice and confirmation come before any change, so declining leaves every node
            // untouched.
            OutputProvider.WriteLine(Util.TlsRestartHelper.RestartNotice("Enabling"));
            if (!Util.TlsRestartHelper.ConfirmRestart(this, Force))
            {
                return;
            }

            // An empty or missing -Node leaves Servers null, which selects the local branch in
            // ApplyTLSConfiguration.
            if (Node != null && !Node.Equals(""))
            {
                Servers = GetServers(Node);
            }
            Util.TlsRestartHelper.BeginApply(this, OutputProvider, true);

            var configuredNodes = new List<string>();
            var changed = false;
            configuredNodes = ApplyTLSConfiguration(Servers, out changed);

            if (configuredNodes.Count > 0 && !string.IsNullOrEmpty(Node))
            {
                OutputProvider.WriteLine($"\nTLS settings enabled successfully on node(s): {string.Join(", ", configuredNodes)}");
            }

            List<string> nodesToRestart;
            // The local branch returns no node names, so the changed flag decides whether the
            // local node restarts; in node mode, only nodes that accepted the settings restart.
            if (Servers == null)
            {
                nodesToRestart = changed
                    ? new List<string> { Util.TlsRestartHelper.LocalNode() }
                    : new List<string>();
            }
            else
            {
                nodesToRestart = configuredNodes;
            }

            if (nodesToRestart.Count > 0)
            {
                Util.TlsRestartHelper.RestartComponents(this, OutputProvider, nodesToRestart, UserId, Password, true);
            }

            // Guidance is printed only when something was configured, and its trust-store text
            // depends on whether this machine runs Linux.
            if (changed)
            {
                string certificateInstallGuidance = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? "Add the root certificate to the Linux system CA trust store or place it in <InstallDir>/cert/root."
                    : "Install the root certificate in Windows Trusted Root Certification Authorities.";

                if (UseMutualTls)
                {
                    OutputProvider.WriteLine(
                        "\nAdditional configuration is required for Mutual TLS:" +
                        "\n• Set \"tls-certificate-path\" in the \"ncache\" section of each client " +
                        "application's appsettings.json to the client certificate PEM file." +
                        "\n• " + certificateInstallGuidance +
                        "\nThe server uses this root certificate to validate client certificates.");
                }

                if (!string.IsNullOrEmpty(CustomCertificatePath))
                {
                    OutputProvider.WriteLine(
                        "\nCustom certificates are configured." +
                        "\nEnsure that the specified PEM file contains the private key, the leaf certificate, " +
                        "and any intermediate certificates (in that order). " +
                        certificateInstallGuidance +
                        " Apply this configuration on every participating server node.");
                }
            }
        }

        /// <summary>
        /// For a node list, each node gets its own service with a 30-second connect limit and
        /// receives the settings with the certificate password and credentials encrypted. An
        /// exception message containing "is denied" stops the loop, so later nodes are not tried;
        /// any other failure is reported and the next node is tried. The out flag is true when at
        /// least one node succeeded: two of three nodes working gives true and a list of those two.
        /// The local branch passes the certificate password unencrypted and never adds to the list.
        /// </summary>
        private List<string> ApplyTLSConfiguration(ArrayList servers, out bool configuredSuccessfully)
        {
            var configuredNodes = new List<string>();
            configuredSuccessfully = false;

            if (servers != null)
            {
                foreach (var server in servers)
                {
                    NCacheRPCService service = new NCacheRPCService(server.ToString());

                    try
                    {
                        ICacheServer cs =
                            service.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                        cs.ApplyTLSConfiguration(
                            true,
                            UseMutualTls,
                            CustomCertificatePath,
                            EncryptionUtil.Encrypt(CustomCertificatePassword),
                            EncryptionUtil.Encrypt(UserId),
                            EncryptionUtil.Encrypt(Password),
                            ProtocolVersion);
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("is denied"))
                        {
                            OutputProvider.WriteErrorLine(
                                "An error of type '" + ex.GetType()
                                    + "' occured while trying to enable TLS settings. Please make sure that you run this command using administrative privileges.");
                            break;
                        }

                        OutputProvider.WriteErrorLine(
                            $"Failed to enable TLS configuration on the node:{server} due to Error:{ex.Message}\n");
                        continue;
                    }

                    configuredNodes.Add(server.ToString());
                }
                configuredSuccessfully = configuredNodes.Count > 0;
            }
            else // local enable
            {
                try
                {
                    TLSRegistrationHelper.ConfigureTLS(
                        true,
                        UseMutualTls,
                        CustomCertificatePath,
                        CustomCertificatePassword,
                        ProtocolVersion);

                    OutputProvider.WriteLine("TLS settings enabled successfully.");
                    configuredSuccessfully = true;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("is denied"))
                    {
                        OutputProvider.WriteErrorLine(
                            "An error of type '" + ex.GetType()
                                + "' occured while trying to enable TLS settings. Please make sure that you run this command using administrative privileges.");
                    }
                    else
                    {
                        OutputProvider.WriteErrorLine(
                            "Failed to enable TLS configuration on the node due to Error:" + ex.Message + "\n");
                    }
                }
            }

            return configuredNodes;
        }

        /// <summary>
        /// Names are split on commas as given, with no trimming, and the helper then reorders them.
        /// </summary>
        private ArrayList GetServers(string servers)
        {
            return new ArrayList(TLSRegistrationHelper.OrderLocalNodeLast(servers.Split(',')));
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            Object paramList = this as Object;
            CommandLineArgumentParser.CommandLineParser(ref paramList, args);
        }
    }
}
