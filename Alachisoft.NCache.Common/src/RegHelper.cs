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

        /// <summary>The monitor's options, under the current user's key.</summary>
        public const string MONITOR_OPTIONS = ROOT_KEY + @"\Monitor\Options";

        /// <summary>The value under the local machine's key; null when the key, the value or a registry is missing.</summary>
        public static object GetRegValue(string keyName, string valueName, short productId)
        {
            using (RegistryKey key = Registry.LocalMachine?.OpenSubKey(keyName))
                return key?.GetValue(valueName);
        }

        /// <summary>The value under the current user's key; null when the key or the value is missing.</summary>
        public static object GetRegValueFromCurrentUser(string keyName, string valueName, short productId = 0)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
                return key?.GetValue(valueName);
        }

        /// <summary>Writes the value under the current user's key, making the key when it is missing.</summary>
        public static void SetRegValueInCurrentUser(string keyName, string valueName, object value, short productId = 0)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
                key.SetValue(valueName, value);
        }

        /// <summary>Makes the current user's key with its first value.</summary>
        public static void NewUserKey(string keyName, string valueName, object value)
        {
            SetRegValueInCurrentUser(keyName, valueName, value);
        }
    }
}
