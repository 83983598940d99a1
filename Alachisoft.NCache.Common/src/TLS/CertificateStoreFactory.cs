/*
 * Builds the certificate store used by TLS provisioning. Every overload fills its missing
 * arguments with null and ends in the four-argument Create, which returns a new
 * PEMCertificateStore on each call.
 */
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Common.TLS
{
    /// <summary>
    /// Creates the certificate store used by TLS provisioning.
    /// </summary>
    public static class CertificateStoreFactory
    {
        public static ICertificateStore Create() => Create(null, null, null);

        public static ICertificateStore Create(ILogger logger) => Create(logger, null, null);

        /// <summary>
        /// The three-argument form passes no client certificate password, so the password given to
        /// the store is null.
        /// </summary>
        public static ICertificateStore Create(ILogger logger, string clientCertificatePath, string rootCertificatePath)
            => Create(logger, clientCertificatePath, null, rootCertificatePath);

        public static ICertificateStore Create(
            ILogger logger,
            string clientCertificatePath,
            string clientCertificatePassword,
            string rootCertificatePath)
        {
            return new PEMCertificateStore(logger, clientCertificatePath, clientCertificatePassword, rootCertificatePath);
        }
    }
}
