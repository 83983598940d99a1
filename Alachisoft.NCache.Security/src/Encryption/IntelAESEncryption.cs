/*
 * Encrypts and decrypts byte arrays with AES through the Windows CNG functions in Bcrypt.dll. It
 * uses a key string read once in Intialize and the same fixed IV for every call. Intialize opens
 * the algorithm provider, reads the key object size and builds the first key handle. Encrypt and
 * Decrypt first ask for the output size with a null buffer, then allocate and make the real call.
 * Any failure clears the shared key handle and hands off to a ReTry method, which rebuilds the
 * handle from the stored key, tries once more and rethrows on failure. Each native handle and the
 * key text sit behind their own lock object, all created in Intialize, so Intialize must run
 * first.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Alachisoft.NCache.Security.Encryption
{
    class IntelAESEncryption : IEncryption
    {
        /// <summary>
        /// IV bytes are the UTF-8 form of this string, rebuilt on every call; they must equal the
        /// AES block size of 16 bytes for the native calls to accept them.
        /// </summary>
        private static string s_iv = "pmladawxjaxbozbs";
        /// <summary>
        /// Handle from BCryptOpenAlgorithmProvider, set once in Intialize and used by every key
        /// generation.
        /// </summary>
        IntPtr _pAlgHandle;
        object _AlgHandleLock;
        /// <summary>
        /// Native key handle shared by all operations; IntPtr.Zero means it must be regenerated
        /// from _key before the next call, which is how failures force a rebuild.
        /// </summary>
        private IntPtr _pKeyHandle;
        private object _KeyHandleLock;
        /// <summary>
        /// Byte size CNG needs for a key object buffer, read from the provider's ObjectLength
        /// property.
        /// </summary>
        private int _keyObjectSize = 0;
        private object _keyObjectSizeLock;
        // The key object buffer the key handle keeps using; pinned and held for as long as the handle.
        private byte[] _keyObject;
        /// <summary>
        /// Key text from the parameters; its UTF-8 bytes are the AES secret, so they must come to
        /// 16, 24 or 32 bytes.
        /// </summary>
        private string _key;
        private object _keyLock;

        /// <summary>
        /// Each import returns an NTSTATUS where 0 is success; callers only test for nonzero and
        /// report the raw code.
        /// </summary>
        [DllImport("Bcrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint BCryptOpenAlgorithmProvider([In] [Out]ref IntPtr phAlgorithm,
                                                        [In]string pszAlgId,
                                                        [In]string pszImplementation,
                                                        [In]int dwFlags);

        [DllImport("Bcrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint BCryptGetProperty([In]IntPtr hObject,
                                                     [In]string pszProperty,
                                                     [Out]byte[] pbOutput,
                                                     [In]int cbOutput,
                                                     [In][Out]ref int pcbResult,
                                                     [In]int dwFlags);

        [DllImport("Bcrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 BCryptGenerateSymmetricKey([In]IntPtr hAlgorithm,
                                                        [In] [Out]ref IntPtr phKey,
                                                        [Out]byte[] pbKeyObject,
                                                        [In]int cbKeyObject,
                                                        [In]byte[] pbSecret,
                                                        [In]int cbSecret,
                                                        [In]int dwFlags);

        [DllImport("Bcrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 BCryptDestroyKey([In] [Out]IntPtr phKey);

        [DllImport("Bcrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 BCryptEncrypt([In][Out]IntPtr hKey,
                                            [In]byte[] pbInput,
                                            [In]int cbInput,
                                            [In]IntPtr pPaddingInfo,
                                            [In]byte[] pbIV,
                                            [In]int cbIV,
                                            [Out]byte[] pbOutput,
                                            [In]int cbOutput,
                                            [In][Out]ref int pcbResult,
                                            [In]int dwFlags);

        [DllImport("Bcrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 BCryptDecrypt([In][Out]IntPtr hKey,
                                            [In]byte[] pbInput,
                                            [In]int cbInput,
                                            [In]IntPtr pPaddingInfo,
                                            [In]byte[] pbIV,
                                            [In]int cbIV,
                                            [Out]byte[] pbOutput,
                                            [In]int cbOutput,
                                            [In][Out]ref int pcbResult,
                                            [In]int dwFlags);


        [DllImport("Bcrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 BCryptCloseAlgorithmProvider([In]IntPtr phAlgorithm,
                                                           [In]int dwFlags);


        /// <summary>
        /// Must run once before Encrypt or Decrypt, because it creates the lock objects those
        /// methods enter; locking on a still-null field throws ArgumentNullException.
        /// </summary>
        public void Intialize(IDictionary parameters)
        {
            _AlgHandleLock = new object();
            _KeyHandleLock = new object();
            _keyObjectSizeLock = new object();
            _keyLock = new object();

            UInt32 ntStatus = 0;
            lock (_AlgHandleLock)
            {
                _pAlgHandle = IntPtr.Zero;
                // Opens AES from the named built-in provider with no flags; no chaining mode is
                // set afterwards, so the provider's default mode applies.
                ntStatus = BCryptOpenAlgorithmProvider(ref _pAlgHandle, "AES", "Microsoft Primitive Provider", 0);
            }

            if (ntStatus != 0)
            {
                throw new Exception("IntelAesEncryption: Error initializing algorithm handle. NTStatus =" + ntStatus.ToString());
            }

            byte[] cbKeyObjectSize = new byte[4];
            int cbData = 0;
            lock (_AlgHandleLock)
            {
                // ObjectLength comes back as a 4-byte value, which is why the output buffer is
                // exactly four bytes.
                ntStatus = BCryptGetProperty(_pAlgHandle, "ObjectLength", cbKeyObjectSize,
                                                 cbKeyObjectSize.Length, ref cbData, 0);
            }

            if (ntStatus != 0)
            {
                throw new Exception("IntelAesEncryption: Error getting algorithm properties. NTStatus =" + ntStatus.ToString());
            }

            lock (_keyObjectSizeLock)
            {
                // Assembles the four bytes little-endian: bytes {0x0A, 0x02, 0x00, 0x00} give
                // 0x020A = 522.
                _keyObjectSize = cbKeyObjectSize[3] << 24 | cbKeyObjectSize[2] << 16 | cbKeyObjectSize[1] << 8 | cbKeyObjectSize[0];
            }

            lock (_KeyHandleLock)
            {
                _pKeyHandle = IntPtr.Zero;
            }

            object key;
            // The cast accepts only a Dictionary<object, object>; any other IDictionary throws
            // InvalidCastException here, and a missing "key" entry throws below.
            if (((Dictionary<object, object>)parameters).TryGetValue("key", out key))
            {
                lock (_keyLock)
                {
                    // A null value under "key" throws NullReferenceException from ToString.
                    _key = key.ToString();
                }
            }
            else
            {
                throw new Exception("IntelAesEncryption: Error generating key from parameters.");
            }

            lock (_KeyHandleLock)
            {
                // Builds the first key handle now, so a key of the wrong length fails during
                // initialization rather than on the first Encrypt.
                ntStatus = GenerateKeyHandle();
            }

            if (ntStatus != 0)
            {
                throw new Exception("IntelAesEncryption: Error generating key handle. NTStatus =" + ntStatus.ToString());
            }
        }

        /// <summary>
        /// Returns the ciphertext of data under the stored key, in up to three passes. A failing
        /// first pass calls ReTryEncrypt inside this try; if that throws, the catch clears the
        /// handle and calls ReTryEncrypt once more, and that exception reaches the caller. Null
        /// data fails on data.Length and takes the same path, ending in NullReferenceException.
        /// </summary>
        [System.Security.SecurityCritical]
        public byte[] Encrypt(byte[] data, string keyNotUsed)
        {
            try
            {
                uint returnCode = 0;
                lock (_KeyHandleLock)
                {
                    // A handle cleared by an earlier failure is rebuilt here before use; a failed
                    // rebuild throws into the catch below.
                    if (_pKeyHandle == IntPtr.Zero)
                    {
                        returnCode = GenerateKeyHandle();
                        if (returnCode != 0)
                        {
                            throw new Exception("IntelAesEncryption: Error regenerating key handle. NTStatus =" + returnCode.ToString());
                        }
                    }
                }

                var paddingInfo = IntPtr.Zero;

                int cipherTextSize = 0;
                // A fresh IV array per call means every operation starts from the same IV bytes,
                // and no IV buffer is shared between threads.
                var iv = ConvertStringToByteArray(s_iv);

                lock (_KeyHandleLock)
                {
                    // With a null output buffer this call only reports the ciphertext size; flag 1
                    // is BCRYPT_BLOCK_PADDING, so the size rounds up to whole 16-byte blocks, e.g.
                    // 20 input bytes give 32.
                    returnCode = BCryptEncrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, null, 0, ref cipherTextSize, 1);
                }

                if (returnCode != 0)
                {
                    lock (_KeyHandleLock)
                    {
                        // Clearing the handle makes ReTryEncrypt generate a new one from _key
                        // before it repeats both calls.
                        _pKeyHandle = IntPtr.Zero;
                    }
                    return ReTryEncrypt(data, keyNotUsed);
                }

                byte[] cipherText = new byte[cipherTextSize];
                lock (_KeyHandleLock)
                {
                    // The real call fills cipherText; capacity and result share cipherTextSize
                    // because the buffer was sized by the query above.
                    returnCode = BCryptEncrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, cipherText, cipherTextSize, ref cipherTextSize, 1);
                }
                if (returnCode != 0)
                {
                    lock (_KeyHandleLock)
                    {
                        _pKeyHandle = IntPtr.Zero;
                    }
                    return ReTryEncrypt(data, keyNotUsed);
                }
                return cipherText;
            }
            catch (Exception)
            {
                lock (_KeyHandleLock)
                {
                    _pKeyHandle = IntPtr.Zero;
                }
                return ReTryEncrypt(data, keyNotUsed);
            }
        }

        /// <summary>
        /// Mirrors Encrypt with BCryptDecrypt and ReTryDecrypt, with the same up to three passes.
        /// Ciphertext that does not decrypt under the stored key is retried with a regenerated
        /// handle before the exception reaches the caller.
        /// </summary>
        [System.Security.SecurityCritical]
        public byte[] Decrypt(byte[] data, string keyNotUsed)
        {
            try
            {
                uint returnCode = 0;
                lock (_KeyHandleLock)
                {
                    if (_pKeyHandle == IntPtr.Zero)
                    {
                        returnCode = GenerateKeyHandle();
                        if (returnCode != 0)
                        {
                            throw new Exception("IntelAesEncryption: Error regenerating key handle. NTStatus =" + returnCode.ToString());
                        }
                    }
                }

                var paddingInfo = IntPtr.Zero;

                int plainTextSize = 0;
                var iv = ConvertStringToByteArray(s_iv);

                lock (_KeyHandleLock)
                {
                    // The size query can include padding bytes, so plainText may start out longer
                    // than the real result.
                    returnCode = BCryptDecrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, null, 0, ref plainTextSize, 1);
                }

                if (returnCode != 0)
                {
                    lock (_KeyHandleLock)
                    {
                        _pKeyHandle = IntPtr.Zero;
                    }
                    return ReTryDecrypt(data, keyNotUsed);
                }

                byte[] plainText = new byte[plainTextSize];
                lock (_KeyHandleLock)
                {
                    returnCode = BCryptDecrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, plainText, plainText.Length, ref plainTextSize, 1);
                }
                if (returnCode != 0)
                {
                    lock (_KeyHandleLock)
                    {
                        _pKeyHandle = IntPtr.Zero;
                    }
                    return ReTryDecrypt(data, keyNotUsed);
                }               
                // After the real call, plainTextSize holds the bytes written with padding removed;
                // e.g. 32 ciphertext bytes from a 20-byte input leave a 32-byte buffer trimmed to
                // 20.
                Array.Resize(ref plainText, plainTextSize);
                return plainText;
            }
            catch (Exception)
            {
                lock (_KeyHandleLock)
                {
                    _pKeyHandle = IntPtr.Zero;
                }
                return ReTryDecrypt(data, keyNotUsed);
            }
        }

        /// <summary>
        /// Builds a new handle into _pKeyHandle from the UTF-8 bytes of _key and a newly pinned key
        /// object buffer, returning the NTSTATUS (0 for success). Every caller already holds
        /// _KeyHandleLock, and monitors are reentrant, so the innermost lock is re-entered rather
        /// than waited on. Locks are taken in one fixed order: key, object size, algorithm, key
        /// handle.
        /// </summary>
        private UInt32 GenerateKeyHandle()
        {
            uint ntStatus = 0;
            byte[] key;
            lock (_keyLock)
            {
                key = ConvertStringToByteArray(_key);
            }


            lock (_keyObjectSizeLock)
            {
                // Pinned at allocation so the garbage collector cannot move the buffer while the
                // native key points into it.
                byte[] keyObject = GC.AllocateArray<byte>(_keyObjectSize, pinned: true);

                lock (_AlgHandleLock)
                {
                    lock (_KeyHandleLock)
                    {
                        _keyObject = keyObject;
                        // Called with no flags; a secret whose length is not a valid AES key size
                        // makes this return nonzero, and the caller throws.
                        ntStatus = BCryptGenerateSymmetricKey(_pAlgHandle, ref _pKeyHandle, keyObject, _keyObjectSize, key, key.Length, 0);
                    }
                }
            }

            return ntStatus;
        }

        /// <summary>
        /// Second attempt after the handle was cleared: the same size query and real call as
        /// Encrypt, but each failure throws with a message naming the step. The catch clears the
        /// handle again before rethrowing, so the next call regenerates the key handle.
        /// </summary>
        [System.Security.SecurityCritical]
        private byte[] ReTryEncrypt(byte[] data, string keyNotUsed)
        {
            try
            {
                uint returnCode = 0;
                lock (_KeyHandleLock)
                {
                    if (_pKeyHandle == IntPtr.Zero)
                    {
                        returnCode = GenerateKeyHandle();
                        if (returnCode != 0)
                        {
                            throw new Exception("IntelAesEncryption: Error regenerating key handle. NTStatus =" + returnCode.ToString());
                        }
                    }
                }

                var paddingInfo = IntPtr.Zero;

                int cipherTextSize = 0;
                var iv = ConvertStringToByteArray(s_iv);

                lock (_KeyHandleLock)
                {
                    returnCode = BCryptEncrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, null, 0, ref cipherTextSize, 1);
                }
                if (returnCode != 0)
                {
                    throw new Exception("IntelAesEncryption: Error getting cipherText byte count. NTStatus =" + returnCode.ToString());
                }

                byte[] cipherText = new byte[cipherTextSize];
                lock (_KeyHandleLock)
                {
                    returnCode = BCryptEncrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, cipherText, cipherTextSize, ref cipherTextSize, 1);
                }
                if (returnCode != 0)
                {
                    throw new Exception("IntelAesEncryption: Error encrypting data. NTStatus =" + returnCode.ToString());
                }
                return cipherText;
            }
            catch (Exception)
            {
                lock (_KeyHandleLock)
                {
                    _pKeyHandle = IntPtr.Zero;
                }

                throw;
            }

        }

        /// <summary>
        /// Same as ReTryEncrypt but with BCryptDecrypt, trimming the result to the bytes written.
        /// Being public, it can also be called directly, and then it builds the handle itself if
        /// none is set.
        /// </summary>
        [System.Security.SecurityCritical]
        public byte[] ReTryDecrypt(byte[] data, string keyNotUsed)
        {
            try
            {
                uint returnCode = 0;
                lock (_KeyHandleLock)
                {
                    if (_pKeyHandle == IntPtr.Zero)
                    {
                        returnCode = GenerateKeyHandle();
                        if (returnCode != 0)
                        {
                            throw new Exception("IntelAesEncryption: Error regenerating key handle. NTStatus =" + returnCode.ToString());
                        }
                    }
                }

                var paddingInfo = IntPtr.Zero;

                int plainTextSize = 0;
                var iv = ConvertStringToByteArray(s_iv);

                lock (_KeyHandleLock)
                {
                    returnCode = BCryptDecrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, null, 0, ref plainTextSize, 1);
                }
                if (returnCode != 0)
                {
                    throw new Exception("IntelAesEncryption: Error getting PlainText byte count. NTStatus =" + returnCode.ToString());
                }

                byte[] plainText = new byte[plainTextSize];
                lock (_KeyHandleLock)
                {
                    returnCode = BCryptDecrypt(_pKeyHandle, data, data.Length, paddingInfo, iv, iv.Length, plainText, plainText.Length, ref plainTextSize, 1);
                }
                if (returnCode != 0)
                {
                    throw new Exception("IntelAesEncryption: Error decrypting data. NTStatus =" + returnCode.ToString());
                }
                Array.Resize(ref plainText, plainTextSize);
                return plainText;
            }
            catch (Exception)
            {
                lock (_KeyHandleLock)
                {
                    _pKeyHandle = IntPtr.Zero;
                }
                throw;
            }

        }

        /// <summary>
        /// Key and IV bytes are the UTF-8 encoding of the text, so any non-ASCII character takes
        /// two to four bytes and changes the byte count.
        /// </summary>
        private static byte[] ConvertStringToByteArray(string s)
        {
            return new UTF8Encoding().GetBytes(s);
        }
    }
}
