namespace Alachisoft.NCache.Common.TLS
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// Helper class for saving certificates and keys to disk.
    /// </summary>
    public static class TlsCertificateFileWriter
    {
        /// <summary>
        /// Saves the leaf certificate, key, and intermediate chain.
        /// </summary>
        /// <param name="certsDir">Directory to write certificates into.</param>
        /// <param name="result">Provisioning result from the CA.</param>
        public static void SaveCertificates(string certsDir, ProvisioningResult result)
        {
            // Creates the directory when absent so provisioning succeeds on first start.
            Directory.CreateDirectory(certsDir);

            WriteAtomic(Path.Combine(certsDir, AppUtil.LEAF_PEM), result.LeafChainPem);
        }

        /// <summary>
        /// Saves the leaf certificate chain to the shared roots directory, overwriting the previous
        /// client certificate file so that client-side renewal keeps the same path and file name.
        /// </summary>
        /// <param name="clientPemPath">Shared client certificate PEM path to overwrite.</param>
        /// <param name="result">Provisioning result from the CA.</param>
#pragma warning disable CS1998
        public static async Task SaveClientCertificate(string clientPemPath, ProvisioningResult result)
        {
            string directory = Path.GetDirectoryName(clientPemPath);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overwrites the same path, so readers keep their configured file name after renewal.
            WriteAtomic(clientPemPath, result.LeafChainPem);
        }
#pragma warning restore CS1998

        private static void WriteAtomic(string path, string content)
        {
            // A random suffix keeps concurrent writers from sharing one temporary file.
            string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporaryPath, content);
            // Writing fully first and then replacing means readers see either the old or the new
            // complete PEM, never a partial file.
            File.Move(temporaryPath, path, overwrite: true);
        }
    }
}
