using System;
using System.Text;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>
    /// The installation's code (edition, version and kind joined by ':'), kept encoded in the
    /// registration record; the record holds one code, which every working mode reads.
    /// </summary>
    public static class InstallCodeReader
    {
        /// <summary>The decoded code; empty when none is stored or the codec refuses it, so install-type checks read it as absent.</summary>
        public static StringBuilder ReadInstallCode(short workingMode)
        {
            string stored = RegUtil.LicenseProperties.Product?.InstallCode;
            if (string.IsNullOrEmpty(stored))
                return new StringBuilder();
            try
            {
                return new StringBuilder(NCCryptoCode.Decode(stored).ToString());
            }
            catch (LicensingException)
            {
                return new StringBuilder();
            }
        }
    }
}
