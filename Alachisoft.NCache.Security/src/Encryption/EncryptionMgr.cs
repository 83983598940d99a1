/*
 * Keeps one encryption setting per cache name and applies it to byte arrays passing through.
 * InitializeEncryption builds a manager from an enabled flag, an encrypted key and a provider
 * name, then stores it in a static dictionary under the lower-cased cache name. Encryption and
 * Decrypt look that entry up and hand the data to the chosen IEncryption along with the stored
 * key. A cache with no entry, or a disabled one, gets its data back unchanged. The provider name
 * selects the algorithm and fixes the key length it requires.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.FeatureUsageData;
using System;
using System.Collections;
using System.Collections.Generic;




namespace Alachisoft.NCache.Security.Encryption
{
    /// <summary>
    /// Used for encryption/decryption of data.
    /// </summary>

    public class EncryptionMgr : IDisposable
    {

        private string _encryptionKey;
        private IEncryption _encryptionProvider;
        private bool _enabled;

        /// <summary>
        /// Keyed by lower-cased cache name. Every read and write locks on this dictionary itself.
        /// </summary>
        private static Dictionary<string, EncryptionMgr> _encryptionManagers = new Dictionary<string, EncryptionMgr>();

        public static byte[] Encryption(byte[] data, string cacheName)
        {
            // Lower-casing here and in InitializeEncryption makes 'MyCache' and 'mycache' share
            // one entry. A null name throws NullReferenceException.
            cacheName = cacheName.ToLower();
            EncryptionMgr mgr = GetEncryptionMgr(cacheName);

            if (mgr != null && mgr._enabled)
            {

                return mgr._encryptionProvider.Encrypt(data, mgr._encryptionKey);


            }
            // With no entry or a disabled one, data is returned as is, so callers need no separate
            // check for whether encryption is configured.
            return data;
        }

        public static byte[] Decrypt(byte[] data, string cacheName)
        {
            cacheName = cacheName.ToLower();
            EncryptionMgr encryMngr = GetEncryptionMgr(cacheName);
            if (encryMngr != null && encryMngr._enabled)
            {

                // Decrypt needs the same provider and key that encrypted the data. After a cache
                // is re-initialized with another key, data encrypted under the earlier key no
                // longer decrypts correctly.
                return encryMngr._encryptionProvider.Decrypt(data, encryMngr._encryptionKey);

            }
            return data;

        }

        #region /                     --- Private Members ---           /


        public void Dispose()
        {
        }

        public static void InitializeEncryption(bool enabled, string key, string cacheName, string provider)
        {
            cacheName = cacheName.ToLower();
            // The manager is built outside the lock, so a provider or key-length error throws
            // before the dictionary changes and leaves any earlier entry in place.
            EncryptionMgr mgr = CreateObject(enabled, key, cacheName, provider);
            lock (_encryptionManagers)
            {
                // Indexer assignment replaces an existing entry, so a second call for the same
                // cache swaps its settings.
                _encryptionManagers[cacheName] = mgr;
            }
        }

        private static EncryptionMgr CreateObject(bool enabled, String key, string cacheName, string provider)
        {
            EncryptionMgr mgr = new EncryptionMgr();
            mgr._enabled = enabled;

            //feature usage
            FeatureUsageCollector.Instance.GetFeature(FeatureEnum.NCacheSecurity, FeatureEnum.NA).UpdateUsageTime();

            if (mgr._enabled)
            {
                if (string.IsNullOrEmpty(provider)) throw new Exception("Encryption provider is Empty or Null");

                // The configured key passes through EncryptionUtil.DecryptKey first. The length
                // checks below apply to this result, not to the configured text.
                mgr._encryptionKey = EncryptionUtil.DecryptKey(key, false);

                // Order matters because the Intel and FIPS names also contain 'AES'. 'AES-FIPS
                // 256' tested against the plain AES branch first would match none of its names and
                // be rejected.
                if (provider.Contains("Intel AES"))
                {
                    bool valid = true;

                    // Length counts characters of the key string, so 'Intel AES-NI 256' needs a
                    // 32-character key.
                    if (provider.Equals("Intel AES-NI 128")) valid = mgr._encryptionKey.Length == 16;
                    else if (provider.Equals("Intel AES-NI 192")) valid = mgr._encryptionKey.Length == 24;
                    else if (provider.Equals("Intel AES-NI 256")) valid = mgr._encryptionKey.Length == 32;
                    else throw new Exception("Invalid Intel ecnryption provider is specified");

                    if (!valid) throw new Exception("Invalid key length for " + provider + " provider");

                    mgr._encryptionProvider = new IntelAESEncryption();
                    IDictionary dict = new Dictionary<object, object>();
                    dict.Add("key", mgr._encryptionKey);
                    // This is the only branch that calls Intialize. The other providers receive
                    // the key on each Encrypt or Decrypt call.
                    mgr._encryptionProvider.Intialize(dict);

                    //FeatureUsageModel
                    FeatureUsageCollector.Instance.GetFeature(FeatureEnum.IntelAES, FeatureEnum.NCacheSecurity).UpdateUsageTime();
                }
                else if (provider.Contains("FIPS"))
                {
                    bool valid = true;

                    if (provider.Equals("AES-FIPS 128")) valid = mgr._encryptionKey.Length == 16;
                    else if (provider.Equals("AES-FIPS 192")) valid = mgr._encryptionKey.Length == 24;
                    else if (provider.Equals("AES-FIPS 256")) valid = mgr._encryptionKey.Length == 32;
                    else throw new Exception("Invalid AES Crypto Service ecnryption provider is specified");

                    if (!valid) throw new Exception("Invalid key length for " + provider + " provider");

                    mgr._encryptionProvider = new AesCryptoServiceEncryption();
                    //FeatureUsageModel
                    FeatureUsageCollector.Instance.GetFeature(FeatureEnum.AESFIPS, FeatureEnum.NCacheSecurity).UpdateUsageTime();
                }

                else if (provider.Contains("AES"))
                {
                    bool valid = true;

                    if (provider.Equals("AES 128")) valid = mgr._encryptionKey.Length == 16;
                    else if (provider.Equals("AES 192")) valid = mgr._encryptionKey.Length == 24;
                    else if (provider.Equals("AES 256")) valid = mgr._encryptionKey.Length == 32;
                    else throw new Exception("Invalid AES ecnryption provider is specified");

                    if (!valid) throw new Exception("Invalid key length for " + provider + " provider");

                    mgr._encryptionProvider = new AESEncryption();

                    //FeatureUsageModel
                    FeatureUsageCollector.Instance.GetFeature(FeatureEnum.AES, FeatureEnum.NCacheSecurity).UpdateUsageTime();
                }
                else if (provider.Contains("DES"))
                {
                    bool valid = true;

                    // Only 16 or 24 characters are accepted here. Any other name containing 'DES',
                    // such as '3DES 256', throws as an unknown 3DES provider.
                    if (provider.Equals("3DES 128")) valid = mgr._encryptionKey.Length == 16;
                    else if (provider.Equals("3DES 192")) valid = mgr._encryptionKey.Length == 24;
                    else throw new Exception("Invalid 3DES ecnryption provider is specified");

                    if (!valid) throw new Exception("Invalid key length for " + provider + " provider");
                    mgr._encryptionProvider = new TripleDESEncryption();

                    //FeatureUsageModel
                    FeatureUsageCollector.Instance.GetFeature(FeatureEnum.TDES, FeatureEnum.NCacheSecurity).UpdateUsageTime();
                }
                else
                {
                    throw new Exception("Invalid encryption provider is specified");
                }
            }
            // A disabled manager has no key or provider, which Encryption and Decrypt never reach
            // because they check _enabled first.
            return mgr;
        }

        public static EncryptionMgr GetEncryptionMgr(string cacheName)
        {
            lock (_encryptionManagers)
            {
                if (_encryptionManagers.ContainsKey(cacheName))
                {
                    return _encryptionManagers[cacheName];
                }
            }
            return null;
        }

        #endregion

    }

}
