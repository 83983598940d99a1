/*
 * Passes TLS settings to the registry utility for Windows, adding one derived value: whether this
 * installation is a server. A separate method removes those registry TLS elements.
 */
using Alachisoft.GardaRia.Common;
using Alachisoft.GardaRia.Licensing.RegistryUtil;

namespace Alachisoft.GardaRia.Management.Management.Util
{
    public static class TLSRegistrationHelper
    {
        public static void ConfigureTLS(string certificateName, string certificateThumbrpint, string clientCertificateName, 
            string clientCertificateThumbrpint, bool enable, bool enableClientServerTLS, bool requireClientCert, bool requireServerCert,
            bool enableServerToServerTLS, bool enableBridgeTLS, string pfxPath, string pfxPassword, string protocolVersion)
        {
            // The server flag starts false and becomes true for any installation the provider does
            // not report as client-only, so only client installations pass false.
            bool isServer=false;
            if (!InstallationTypeProvider.Provider.IsClientInstallation)
            {
                isServer = true;
            }
            
            RegUtil.UpdatingRegistryTLSElementsForWindows(certificateName, certificateThumbrpint, clientCertificateName,
                clientCertificateThumbrpint, enable, enableClientServerTLS, requireClientCert, requireServerCert, enableServerToServerTLS
                ,enableBridgeTLS, isServer, pfxPath, pfxPassword, protocolVersion);
        }

        /// <summary>
        /// Clears the TLS elements written by ConfigureTLS.
        /// </summary>
        public static void UnRegisterTLS()
        {
            RegUtil.UnRegisterTLSElementsForWindows();
        }
    }
}
