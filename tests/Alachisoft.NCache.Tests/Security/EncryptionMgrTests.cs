/*
 * Exercises EncryptionMgr, which keeps an encryption setting per cache name and uses it in
 * Encryption and Decrypt. InitializeEncryption takes the key as EncryptionUtil.EncryptKey produces
 * it, and validates the provider name against the key length. Because the setting is shared by
 * name, each test uses its own cache name.
 */
using System;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Security.Encryption;
using Xunit;

namespace Alachisoft.NCache.Tests.Security
{
    public class EncryptionMgrTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("a cached value that is longer than one block");

        [Theory]
        [InlineData("AES 256", "0123456789abcdef0123456789abcdef")]
        [InlineData("AES-FIPS 128", "0123456789abcdef")]
        [InlineData("3DES 192", "0123456789abcdef01234567")]
        public void DataRoundTripsUnderTheCacheNameInAnyCase(string provider, string key)
        {
            // Key lengths match the provider's bits: 32 characters give 256 bits, 16 give 128 and
            // 24 give 192.
            EncryptionMgr.InitializeEncryption(true, EncryptionUtil.EncryptKey(key, false), "RoundTrip-" + provider, provider);

            // The name differs only in case from the one initialized, and the decrypt below uses a
            // third casing. Cache names are therefore looked up without regard to case.
            byte[] encrypted = EncryptionMgr.Encryption(Data, "roundtrip-" + provider);
            Assert.NotEqual(Data, encrypted);
            Assert.Equal(Data, EncryptionMgr.Decrypt(encrypted, "ROUNDTRIP-" + provider));
        }

        [Fact]
        public void DataIsLeftAsItIsWhenEncryptionIsOffOrTheCacheIsUnknown()
        {
            EncryptionMgr.InitializeEncryption(false, null, "plain", null);

            // Assert.Same checks that the very same array is returned when encryption is off, not
            // a copy.
            Assert.Same(Data, EncryptionMgr.Encryption(Data, "plain"));
            Assert.Same(Data, EncryptionMgr.Decrypt(Data, "never-initialized"));
        }

        [Fact]
        public void DecryptingWithAnotherKeyFails()
        {
            EncryptionMgr.InitializeEncryption(true, EncryptionUtil.EncryptKey("0123456789abcdef", false), "rekeyed", "AES 128");
            byte[] encrypted = EncryptionMgr.Encryption(Data, "rekeyed");

            // Initializing the same name again replaces its key. Data encrypted under the old key
            // then fails to decrypt with InvalidOperationException instead of returning wrong
            // bytes.
            EncryptionMgr.InitializeEncryption(true, EncryptionUtil.EncryptKey("fedcba9876543210", false), "rekeyed", "AES 128");
            Assert.Throws<InvalidOperationException>(() => EncryptionMgr.Decrypt(encrypted, "rekeyed"));
        }

        [Theory]
        [InlineData("AES 256", "0123456789abcdef", "Invalid key length for AES 256 provider")]
        [InlineData("3DES 128", "0123456789abcdef01234567", "Invalid key length for 3DES 128 provider")]
        [InlineData("AES 512", "0123456789abcdef", "Invalid AES ecnryption provider is specified")]
        [InlineData("RC4", "0123456789abcdef", "Invalid encryption provider is specified")]
        [InlineData("", "0123456789abcdef", "Encryption provider is Empty or Null")]
        public void BadProviderOrKeyLengthIsRefused(string provider, string key, string message)
        {
            // The messages are compared verbatim, so any change to their wording breaks these
            // cases.
            var error = Assert.Throws<Exception>(() => EncryptionMgr.InitializeEncryption(true, EncryptionUtil.EncryptKey(key, false), "refused", provider));
            Assert.Equal(message, error.Message);
        }
    }
}
