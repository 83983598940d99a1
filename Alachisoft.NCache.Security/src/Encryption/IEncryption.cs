/*
 * Declares keyed encryption and decryption of byte arrays, set up from a parameter dictionary.
 */
using System.Collections;

namespace Alachisoft.NCache.Security.Encryption
{
    public interface IEncryption
    {
        void Intialize(IDictionary parameters);

        byte[] Encrypt(byte[] data, string key);

        byte[] Decrypt(byte[] data, string key);
    }
}
