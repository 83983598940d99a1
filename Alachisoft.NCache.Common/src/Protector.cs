using System;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Secrets kept in the service's settings (the admin password): base64 of what
    /// <see cref="EncryptionUtil.Encrypt"/> makes of them.
    /// </summary>
    public static class Protector
    {
        public static string DecryptString(string protectedText)
        {
            return EncryptionUtil.Decrypt(Convert.FromBase64String(protectedText));
        }
    }
}
