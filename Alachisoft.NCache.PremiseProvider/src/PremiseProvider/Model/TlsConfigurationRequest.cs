/*
 * Request model for TLS settings. Validate trims blank paths to null, drops the leaf password when
 * no leaf path is set, turns mutual TLS off when TLS is disabled, and either defaults or checks
 * the protocol version.
 */
using System;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class TlsConfigurationRequest
    {
        private static readonly string[] SupportedProtocolVersions = {"tls12", "tls13", "auto"};

        public bool Enabled { get; set; } = true;
        public bool UseMutualTls { get; set; }
        public string ProtocolVersion { get; set; } = "tls12";
        public string ClientCertificatePath { get; set; }
        public string LeafCertificatePath { get; set; }
        public string LeafCertificatePassword { get; set; }

        public void Validate()
        {
            ClientCertificatePath = string.IsNullOrWhiteSpace(ClientCertificatePath) ? null : ClientCertificatePath.Trim();
            LeafCertificatePath = string.IsNullOrWhiteSpace(LeafCertificatePath) ? null : LeafCertificatePath.Trim();
            // Runs after the leaf path is normalized, so a whitespace-only path also clears the
            // password. The password itself is never trimmed.
            LeafCertificatePassword = LeafCertificatePath == null || string.IsNullOrEmpty(LeafCertificatePassword) ? null : LeafCertificatePassword;
            if (!Enabled)
            {
                UseMutualTls = false;
            }
            // A blank version defaults to tls12. Any other value must match exactly and
            // case-sensitively, so TLS12 or a padded tls12 throws.
            if (string.IsNullOrWhiteSpace(ProtocolVersion))
            {
                ProtocolVersion = "tls12";
            }
            else if (Array.IndexOf(SupportedProtocolVersions, ProtocolVersion) < 0)
            {
                throw new ArgumentException("Protocol version must be 'tls12','tls13' or 'auto'.");
            }
        }
    }
}
