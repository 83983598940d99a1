using Microsoft.Win32;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Settings kept in the machine's registry under <see cref="ROOT_KEY"/>. Where the platform has
    /// no registry, no value is found.
    /// </summary>
    public static class RegHelper
    {
        public const string ROOT_KEY = @"Software\Alachisoft\NCache";

        /// <summary>The value under the local machine's key; null when the key, the value or a registry is missing.</summary>
        public static object GetRegValue(string keyName, string valueName, short productId)
        {
            using (RegistryKey key = Registry.LocalMachine?.OpenSubKey(keyName))
                return key?.GetValue(valueName);
        }
    }
}
