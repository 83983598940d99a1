/*
 * Configures TLS on this node. When enabling, it checks that the protocol is supported, then
 * either validates a custom PEM certificate or sets up self-signed certificates. It then writes
 * the TLS elements to the configuration and starts the certificate renewal watcher only for
 * enabled self-signed TLS; otherwise it stops the watcher. UnRegisterTLS removes the elements and
 * stops the watcher. OrderLocalNodeLast and IsLocalNode sort a node list so this machine is
 * handled after the others.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.TLS;
using Alachisoft.NCache.Common.TLS.PemUtils;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Management.Util
{
    /// <summary>
    /// Orchestrates TLS certificate management (self-sign/custom certificate) and
    /// <c>NService.NCconf</c> TLS configuration on the local node.
    /// </summary>
    public static class TLSRegistrationHelper
    {
        /// <summary>
        /// Configures TLS on the local node. Selfsign vs Custom TLSType is decided
        /// by whether <paramref name="leafCertificatePath"/> is empty.
        /// </summary>
        public static void ConfigureTLS(bool enable, bool enableMutualTLS, string leafCertificatePath, string protocolVersion)
        {
            // Passes a null passphrase, the value the self-signed case uses.
            ConfigureTLS(enable, enableMutualTLS, leafCertificatePath, null, protocolVersion);
        }

        /// <summary>
        /// Configures TLS on the local node, optionally with a custom-certificate
        /// passphrase. Selfsign vs Custom TLSType is decided by whether
        /// <paramref name="leafCertificatePath"/> is empty; the passphrase is only
        /// meaningful for Custom (Selfsign has no passphrase).
        /// </summary>
        public static void ConfigureTLS(bool enable, bool enableMutualTLS, string leafCertificatePath, string leafCertificatePassword, string protocolVersion)
        {
            // Checks and certificate work run only when enabling; disabling goes straight to the
            // configuration write.
            if (enable)
            {
                EnsureProtocolSupported(protocolVersion);

                // For a custom certificate, the path written to the configuration is the
                // normalized absolute path returned by the check, not the raw argument.
                if (SslConfiguration.IsConfiguredPath(leafCertificatePath))
                {
                    leafCertificatePath = ValidateCustomLeafCertificate(leafCertificatePath, leafCertificatePassword);
                }
                else
                {
                    TlsInitializationService.InitializeTlsCertificates();
                }
            }

            // Force the configuration write on every installation that is not a client installation.
            bool forceAgentConfigWrite = false;
            // The write is forced on server and developer installations and left unforced on
            // client installations.
            if (!InstallationTypeProvider.Provider.IsClientInstallation)
            {
                forceAgentConfigWrite = true;
            }

            // Runs after the certificate has been checked or created, so a bad certificate throws
            // before the configuration file changes.
            SslConfiguration.UpdatingFileTLSElements(enable, enableMutualTLS, leafCertificatePath, leafCertificatePassword, protocolVersion, forceAgentConfigWrite);

            // The watcher runs only for enabled self-signed TLS; disabling, or switching to a
            // custom certificate, stops it and waits for the stop to finish.
            if (enable && !SslConfiguration.IsConfiguredPath(leafCertificatePath))
            {
                TlsInitializationService.StartRenewalWatcher();
            }
            else
            {
                TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();
            }
        }

        private static void EnsureProtocolSupported(string protocolVersion)
        {
            // A null reason means the parsed protocol version is supported; any other text becomes
            // the exception message.
            string unsupportedReason = TlsProtocolSupport.GetUnsupportedReason(SslConfiguration.ParseProtocolVersion(protocolVersion));
            if (unsupportedReason != null)
                throw new ConfigurationException(unsupportedReason);
        }

        private static string ValidateCustomLeafCertificate(string leafCertificatePath, string leafCertificatePassword)
        {
            // Strips whitespace and then surrounding quotes, so  "\"C:\\certs\\node.pem\" "
            // becomes C:\certs\node.pem.
            string certPath = leafCertificatePath.Trim().Trim('"');
            string nodeName = Environment.MachineName;

            if (!Path.IsPathRooted(certPath))
                throw new ConfigurationException("The custom certificate path '" + certPath + "' must be an absolute path on server node '" + nodeName + "'.");

            // Only rooted paths reach here; GetFullPath resolves "." and ".." segments, for
            // example /certs/./a/../node.pem becomes /certs/node.pem.
            certPath = Path.GetFullPath(certPath);

            if (Directory.Exists(certPath))
                throw new ConfigurationException("The custom certificate path '" + certPath + "' on server node '" + nodeName + "' is a directory, not a PEM file. Specify the full path of the PEM file.");

            if (!File.Exists(certPath))
                throw new ConfigurationException("The custom certificate PEM file '" + certPath + "' was not found on server node '" + nodeName + "'. The file must exist at this path on every selected node.");

            try
            {
                using (var cert = PemFileParser.LoadCertificateWithPrivateKey(certPath, leafCertificatePassword))
                {
                    if (!cert.HasPrivateKey)
                        throw new ConfigurationException("The custom certificate PEM file '" + certPath + "' on server node '" + nodeName + "' does not contain a private key. Provide a single PEM file with the private key, the leaf certificate and any intermediates.");

                    // Compared with local time; a certificate whose NotAfter has passed is
                    // rejected.
                    if (cert.NotAfter < DateTime.Now)
                        throw new ConfigurationException("The custom certificate '" + certPath + "' on server node '" + nodeName + "' expired on " + cert.NotAfter.ToString("yyyy-MM-dd") + ". Provide a valid certificate.");
                }
            }
            catch (ConfigurationException)
            {
                // Rethrows this method's own messages so the general catch below does not wrap
                // them.
                throw;
            }
            catch (TLSException e)
            {
                // TLSException text is kept and tagged with the node name.
                throw new ConfigurationException(e.Message + " Server node: '" + nodeName + "'.");
            }
            catch (Exception e)
            {
                throw new ConfigurationException("The custom certificate file '" + certPath + "' on server node '" + nodeName + "' is not a valid PEM file (private key, leaf certificate and any intermediates) or could not be loaded: " + e.Message);
            }

            return certPath;
        }

        /// <summary>Removes <c>clientTlsConfiguration</c>/<c>serverTlsConfiguration</c> from <c>NService.NCconf</c> on the local node.</summary>
        public static void UnRegisterTLS()
        {
            // Removes the elements first, then blocks until the renewal watcher has stopped.
            SslConfiguration.UnRegisterTLSElements();
            TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Orders nodes so the local node comes last, so that applying TLS to this node, which
        /// restarts its services, happens after the other nodes have been handled.
        /// </summary>
        public static List<string> OrderLocalNodeLast(IEnumerable<string> nodes)
        {
            // Blank entries are dropped, names are trimmed, and each group keeps its input order.
            // For ["a", " me ", "", "b"] with "me" local, the result is ["a", "b", "me"].
            var ordered = new List<string>();
            var local = new List<string>();
            foreach (var node in nodes)
            {
                if (string.IsNullOrWhiteSpace(node)) continue;
                string trimmed = node.Trim();
                if (IsLocalNode(trimmed)) local.Add(trimmed);
                else ordered.Add(trimmed);
            }
            ordered.AddRange(local);
            return ordered;
        }

        /// <summary>True when <paramref name="node"/> resolves to this machine (name, loopback or local address).</summary>
        public static bool IsLocalNode(string node)
        {
            try
            {
                // The machine name and "localhost" match without a DNS lookup, ignoring case.
                if (string.Equals(node, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(node, "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                IPAddress[] nodeAddresses;
                if (IPAddress.TryParse(node, out IPAddress parsed))
                    nodeAddresses = new[] { parsed };
                else
                    nodeAddresses = Dns.GetHostAddresses(node);

                // Collects the unicast addresses of every network interface; a node is local if
                // any of its addresses is loopback or in this set.
                HashSet<IPAddress> localAddresses = new HashSet<IPAddress>(
                    NetworkInterface.GetAllNetworkInterfaces()
                        .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                        .Select(unicast => unicast.Address));

                return nodeAddresses.Any(a => IPAddress.IsLoopback(a) || localAddresses.Contains(a));
            }
            catch (Exception)
            {
                // A name that cannot be resolved, or any interface lookup failure, counts as not
                // local, so that node keeps its place among the others.
                return false;
            }
        }
    }
}
