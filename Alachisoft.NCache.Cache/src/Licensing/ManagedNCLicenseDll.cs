using System.Text;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.RegistryUtil;

namespace Alachisoft.NCache.Licensing
{
    /// <summary>The activation store: the auth code NActivate keeps, encoded, in the registration record.</summary>
    internal static class ManagedNCLicenseDll
    {
        /// <summary>Appends the decoded auth code; nothing when none is stored. The codec's refusal propagates.</summary>
        internal static void ReadActivationCode(StringBuilder authCode, short workingMode)
        {
            string stored = RegUtil.LicenseProperties.UserInfo?.AuthCode;
            if (!string.IsNullOrEmpty(stored))
                authCode.Append(NCCryptoCode.Decode(stored));
        }
    }
}
