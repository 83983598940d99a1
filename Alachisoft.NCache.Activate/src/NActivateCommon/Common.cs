/*
 * Static helpers that activate, deactivate and evaluate licenses on this machine. Most checks
 * decode an authentication key with NCCryptoCode.Decode, split it on ':' and read fixed token
 * positions: type at 0, host name at 1, cores and licenses at 2 and 3, version at 4, edition at 5,
 * expiry at 6, activation id at 8, MAC addresses at 9 to 12, subscription id at 21 and install
 * type at 25. Each of these is then compared with the machine and the stored ActData. Results are
 * written back through ActData.Save or RegUtil.Save. SetLicenseType must run before either Verify
 * method, and ActivationId, SubscriptionId and InstallationType are filled only as side effects of
 * those checks.
 */
using Alachisoft.NCache.StubDll;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.Licensing.RegistryUtil;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.NActivateCommon
{
    /// <summary>
    /// Holds only static members, so the license type and the ActivationId, SubscriptionId and
    /// InstallationType properties are shared by every caller in the process.
    /// </summary>
    class Common
    {
        internal const int CLOUD_ACTIVATION_KEY_LENGTH = 36;
        internal const int LICENSE_KEY_LENGTH = 24;
        internal const int EVAL_EXTENSION_KEY_LENGTH = 13;
        /// <summary>
        /// In VerifyDeactivateAuthKey this value, 12, is also used as the token index of the fourth
        /// MAC address.
        /// </summary>
        internal const int DEACTIVATION_CODE_LENGTH = 12;

        /// <summary>
        /// These message strings are given their text in the static constructor, not where they are
        /// declared.
        /// </summary>
        internal static string NOT_CLOUD_ERROR_MESSAGE;
        internal static string EMPTY_ENVIRONMENT_ERROR;
        internal static string CLIENT_LICENSES_FOR_CLOUD_ERROR_MESSAGE;
        internal static string EMPTY_KEY_ERROR;
        internal static string INVALID_KEY_ERROR;
        internal static string INVALID_EXTENSION_KEY_ERROR;
        internal static string INVALID_ENVIRONMENT_ERROR;
        internal static string CLIENT_OR_DEV_INSTALLATION_CLOUD_ERROR_MESSAGE;
        internal static string CLIENT_LICENSES_FOR_CLIENT_SERVER_ERROR_CODE;
        internal static string MANUAL_ONPREM_ACTIVATION_MESSAGE;
        internal static string MANUAL_CLOUD_ACTIVATION_MESSAGE;
        internal static string MANUAL_CLOUD_DEACTIVATION_MESSAGE;
        internal static string MANUAL_ONPREM_DEACTIVATION_MESSAGE;
        internal const int HEARTBEAT_DEFAULT_GRACE_PERIOD = 259200000;
        /// <summary>
        /// Four rows of 17 values, one row per extension key. GetExtensionKeyIndex matches a typed
        /// character against a stored value through XorCmp.
        /// </summary>
        private static int[,] szKeyEvals;
        /// <summary>
        /// Compared against the type parsed from a key's first token in both Verify methods. Until
        /// SetLicenseType is called it holds the enum's default value.
        /// </summary>
        private static LicenseType g_licType;

        /// <summary>
        /// Runs once, before the first use of the class. The on-premise activation message captures
        /// AppUtil.GetHost() at that moment, so a later host change is not reflected in it.
        /// </summary>
        static Common()
        {
            szKeyEvals = new int[4, 17];
            NOT_CLOUD_ERROR_MESSAGE = "The current Enterprise key corresponds to a dedicated installation. NCache NActivate for cloud software is to be used.";
            CLIENT_LICENSES_FOR_CLOUD_ERROR_MESSAGE = "Client licenses apply to client-server installations only.";
            EMPTY_KEY_ERROR = "Key must be specified";
            INVALID_KEY_ERROR = "A valid Enterprise key is required.";
            INVALID_EXTENSION_KEY_ERROR = "Invalid evaluation extension key";
            INVALID_ENVIRONMENT_ERROR = "Environment name is invalid.";
            CLIENT_OR_DEV_INSTALLATION_CLOUD_ERROR_MESSAGE = "Current key is for a Client licenses or Development installation. Please use a valid Enterprise or Professional key to proceed.";
            CLIENT_LICENSES_FOR_CLIENT_SERVER_ERROR_CODE = "Client licenses apply to client-server installations only.";
            EMPTY_ENVIRONMENT_ERROR = "Environment Name must be specified.";
            MANUAL_ONPREM_ACTIVATION_MESSAGE = "It appears that you donâ€™t have a NCache license assigned to the machine (" + AppUtil.GetHost() + ") or the license has expired. Apply the key in NCache Manager to activate.";
            MANUAL_CLOUD_ACTIVATION_MESSAGE = "NCache cloud software cannot be activated because one or more activation prerequisites is not met.";
            MANUAL_CLOUD_DEACTIVATION_MESSAGE = "Choose the environment from Azure Resource Manager to deactivate.";
            MANUAL_ONPREM_DEACTIVATION_MESSAGE = "Deactivation is an unsuccessful because NCache license does not exist.";
        }

        /// <summary>
        /// Sends a POST with no body and JSON content and accept headers, and returns the whole
        /// response body as a string.
        /// </summary>
        static string SendRequest(string url)
        {
            HttpWebRequest request;
            WebResponse response;
            string resp;

            request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers.Add("software-key", "<software-key>");
            request.Accept = "application/json";
            // GetResponse throws a WebException for a non-success HTTP status, so the caller gets
            // an exception rather than the error body.
            response = request.GetResponse();
            resp = new StreamReader(response.GetResponseStream()).ReadToEnd();
            return resp;
        }

        //The functions below are used to obfuscate the check used during character 
        //comparisons. The purpose of this additional layer is to make it harder to crack.
        //Since you might expect a == check, we will do our char comparisons in a different
        //function, not in-line to make it more complex
        static bool XorCmp(char char1, char char2)
        {
            //Xor the first char with some weird key to obscure its representation
            char char1_xor = (char)(char1 ^ 147);
            // Only the first character is transformed, so a match needs the stored value to equal
            // the typed character XORed with 147.
            char char2_xor = char2;
            //Compare the XORed characters rather than the actual characters
            return char1_xor == char2_xor;
        }

        /// <summary>
        /// Adds an evaluation extension by rewriting this version's record inside the encrypted
        /// stub file. It returns false when the key is malformed, unknown or already used, when the
        /// evaluation data can't be read, or when no stub file exists. Marked unsafe because it
        /// takes sizeof of the evaluation struct.
        /// </summary>
        internal static unsafe bool ExtendEvaluation(string extensionKey, LicenseProperties licenseProperties, short productId)
        {

            byte[] stub = null;
            String path = string.Empty;

            try
            {
                int versionID = licenseProperties.Product.VersionId;

                // GetExtensionKeyIndex reads 17 characters with ElementAt, so this length check
                // keeps it from running past the end of a shorter key.
                if (string.IsNullOrEmpty(extensionKey) || extensionKey.Length != 17)
                    return false;

                // The result is 1 to 4 for a known key, or -1. A key numbered below the recorded
                // count of used extensions is refused, and -1 is refused whenever that count is
                // zero or more.
                var extensionID = GetExtensionKeyIndex(extensionKey);
                if (extensionID < NCEvaluation.GetExtensionsUsed())
                    return false;

                NCEvaluation.EvaluationData evaluationData = new NCEvaluation.EvaluationData();
                // A nonzero return from ReadEvaluationData means the current record could not be
                // read, so nothing is changed.
                if (NCEvaluation.ReadEvaluationData(versionID, ref evaluationData, productId, false) != 0)
                    return false;

                String[] stubPath = NCEvaluation.GetStubPath();
                // The first path that exists is read whole into memory. Later paths are ignored.
                for (int i = 0; i < stubPath.Length; i++)
                {
                    if (File.Exists(stubPath[i]))
                    {
                        path = stubPath[i];
                        var readStream = File.OpenRead(stubPath[i]);
                        stub = new byte[(int)readStream.Length];
                        readStream.Read(stub, 0, (int)readStream.Length);
                        readStream.Close();

                        // Once a file has been read, stub is already non-null, so the loop stops
                        // at the first existing file.
                        if (stub != null)
                            break;
                    }
                }

                if (stub == null)
                    return false;

                // The extension code is saved to the registry before the stub is rewritten. If
                // writing the file fails afterwards, the registry already holds the new code.
                SaveExtensionCode(licenseProperties, extensionID);
                evaluationData.Extensions = (short)extensionID;
                int dataSize = sizeof(NCEvaluation.EvaluationData);

                // The same call is made on the same region both before and after the record is
                // patched. Everything past g_DataOffset is processed, and the bytes before it are
                // left untouched.
                NCCryptoCode.EncryptDecryptBytes(stub, stub.Length - (int)StubDll.StubDll.g_DataOffset, (int)StubDll.StubDll.g_DataOffset);

                byte[] evalRules = NCEvaluation.StructureToByteArray(evaluationData);
                // Records are stored one after another, indexed by version id. For example, with
                // g_DataOffset 1000, a 32-byte record and versionID 2, the record starts at byte
                // 1064.
                int offset = (int)StubDll.StubDll.g_DataOffset + versionID * dataSize;
                Buffer.BlockCopy(evalRules, 0, stub, offset, evalRules.Length);

                NCCryptoCode.EncryptDecryptBytes(stub, stub.Length - (int)StubDll.StubDll.g_DataOffset, (int)StubDll.StubDll.g_DataOffset);

                // File.OpenWrite does not truncate the file. The buffer is exactly as long as the
                // file that was read, so it overwrites the file in full.
                using (var fs = File.OpenWrite(path))
                {
                    fs.Write(stub, 0, stub.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure goes back to the caller. ExtendNCacheEvaluation turns it into a
                // message.
                throw ex;
            }
        }
        /// <summary>
        /// Stores an encoded "number|random|version" string in UserInfo.ExtCode and persists all
        /// license properties. The random middle part means two saves of the same extension number
        /// generally give different encoded text.
        /// </summary>
        private static void SaveExtensionCode(LicenseProperties licenseProperties, int extensionNum)
        {
            string extCode = "";
            string encryptedExtCode = "";

            extCode = string.Format("{0}|{1}|{2}", extensionNum, new Random().Next(), licenseProperties.Product.Version);
            encryptedExtCode = NCCryptoCode.Encode(extCode);
            licenseProperties.UserInfo.ExtCode = encryptedExtCode;
            RegUtil.LicenseProperties = licenseProperties;
            RegUtil.Save();
        }

        /// <summary>
        /// Gets the number of the extension key (1-4) that matches the given key.
        /// </summary>
        /// <param name="extensionKey"></param>
        /// <returns>
        /// -1 if the given key matches none of the extension keys.
        /// Otherwise the one-based number of the matching extension key.
        /// </returns>
        internal static int GetExtensionKeyIndex(string extensionKey)
        {
            // Starts out false, so an empty outer loop would leave keyIndex at -1.
            bool wrongKey = false;
            int keyIndex = -1;
            //Go through all extension keys
            for (var keyEvalsIndex = 0; keyEvalsIndex < 4; keyEvalsIndex++)
            {
                // Set optimistically before checking. It is reset to -1 on the first mismatching
                // character, and it survives only when all 17 characters match.
                keyIndex = keyEvalsIndex + 1;
                //Go through [the same] extension key, one character at a time.
                for (var i = 0; i < 17; i++)
                {
                    // For example, if the key matches the second row, the first row fails,
                    // keyIndex becomes -1, and then the second row leaves keyIndex at 2, which is
                    // returned.
                    wrongKey = !XorCmp(extensionKey.ElementAt(i), (char)szKeyEvals[keyEvalsIndex, i]);
                    //As soon as we find a mismatch, break out with this key
                    if (wrongKey)
                    {
                        keyIndex = -1;
                        //There is no reason to keep checking with the current key
                        break;
                    }
                }
                // When the fourth row also mismatches, wrongKey stays true and the loop ends with
                // keyIndex -1.
                if (!wrongKey)
                {
                    //If you found a correct extension key, 
                    //no need to keep checking with the other keys.
                    break;
                }
            }
            return keyIndex;
        }

        /// <summary>
        /// Gets the <see cref="Type"/> of the license (Client / Enterprise)
        /// </summary>
        /// <returns>License Type</returns>
        public static LicenseType GetLicenseType()
        {
            // Returns whatever SetLicenseType last stored. Both Verify methods reject a key whose
            // first character implies a different type.
            return g_licType;
        }

        /// <summary>
        /// Sets the license type.
        /// </summary>
        internal static void SetLicenseType(LicenseType type)
        {
            g_licType = type;
        }

        /// <summary>
        /// Stores the authentication code, clears both violation fields and saves. It always
        /// returns 0, and any failure in Save goes to the caller as an exception.
        /// </summary>
        internal static int SaveActivationData(string szAuthKey, ActData actData)
        {
            int ret;

            do
            {
                ret = 0;
                actData.LicenseProperties.UserInfo.AuthCode = szAuthKey;
                actData.LicenseProperties.Product.ActVoil = null;
                actData.LicenseProperties.Product.VoilDate = null;
                actData.Save();
            } while (false);

            return ret;
        }

        /// <summary>
        /// Same as SaveActivationData, but also records the cloud id and returns nothing.
        /// </summary>
        internal static void SaveCloudActivationData(string szAuthKey,
            string szCloudId,
            ActData actData)
        {
            do
            {
                actData.LicenseProperties.UserInfo.AuthCode = szAuthKey;
                actData.LicenseProperties.UserInfo.CloudId = szCloudId;
                actData.LicenseProperties.Product.ActVoil = null;
                actData.LicenseProperties.Product.VoilDate = null;
                actData.Save();
            } while (false);
        }

        /// <summary>
        /// Saves the license information in the registry which were sent in the evaluation request response
        /// </summary>
        /// <param name="licenseProperties"></param>
        internal static void SaveCloudEvalInfo(LicenseProperties licenseProperties)
        {
            do
            {
                // Replaces the registry helper's whole properties object with the one given, not
                // just the evaluation fields, before saving.
                RegUtil.LicenseProperties = licenseProperties;
                RegUtil.Save();
            } while (false);
        }

        /// <summary>
        /// Retrieves the ActivationId from the Registry.
        /// </summary>
        internal static string ActivationId { get; private set; }

        /// <summary>
        /// Retrieves the SubscriptionId from the Registry
        /// </summary>
        internal static string SubscriptionId { get; private set; }

        /// <summary>
        /// Retrieves the InstallationType from authkey.
        /// </summary>
        internal static string InstallationType { get; private set; }


        /// <summary>
        /// Returns the second colon-separated token of the decoded key. It returns an empty string
        /// when the key is empty or decodes to fewer than two tokens.
        /// </summary>
        internal static string GetExpiryDate(string szAuthKey)
        {
            string date = "";
            string[] tokens;
            bool splitTokensSize;

            do
            {
                if (string.IsNullOrEmpty(szAuthKey))
                    return "";

                var licenseText = NCCryptoCode.Decode(szAuthKey).ToString();

                tokens = licenseText.Split(':');
                splitTokensSize = tokens.Length < 2;

                if (splitTokensSize)
                {
                    return "";
                }

                return tokens[1];

            } while (false);

        }

        /// <summary>
        /// True only when the first decoded token is exactly "ncachecloud". The comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        internal static bool IsEvalKey(string szAuthKey)
        {
            string[] tokens;
            bool retVal = true;

            do
            {
                if (string.IsNullOrEmpty(szAuthKey))
                {
                    retVal = false;
                    break;
                }

                var licenseText = NCCryptoCode.Decode(szAuthKey).ToString();
                tokens = licenseText.Split(':');

                if (tokens.Length == 0)
                {
                    retVal = false;
                    break;
                }

                if (tokens[0].Equals("ncachecloud"))
                {
                    retVal = true;
                    break;
                }

                retVal = false;
            } while (false);

            return retVal;
        }

        /// <summary>
        /// Check if the authkey is eval extension key.
        /// </summary>
        /// <param name="szAuthKey">authentication key</param>
        /// <returns>true if it is eval extension key, false otherwise.</returns>
        internal static bool IsEvalExtensionKey(string szAuthKey)
        {
            bool retVal = true;

            do
            {
                if (string.IsNullOrEmpty(szAuthKey))
                {
                    retVal = false;
                    break;
                }

                var licenseText = NCCryptoCode.Decode(szAuthKey).ToString();
                var tokens = licenseText.Split(':');

                if (tokens.Length > 25 && !string.IsNullOrEmpty(tokens[25]))
                {
                    InstallationType = tokens[25];
                }

                // The comparison ignores case, so "EvalExtension" and "evalextension" both count.
                if (!string.IsNullOrEmpty(InstallationType) && InstallationType.Equals("evalExtension", StringComparison.InvariantCultureIgnoreCase))
                    break;

                retVal = false;
            } while (false);

            return retVal;
        }

        /// <summary>
        /// Checks an authentication key against this machine in a fixed order: license scheme, host
        /// name, positive core and license counts, version, edition, token count, and finally MAC
        /// addresses. It returns the first failing VerifyResult, or Ok. It also sets ActivationId
        /// and possibly SubscriptionId on the way.
        /// </summary>
        internal static VerifyResult VerifyAuthKey(string szAuthKey, ActData actData)
        {
            //the MAC addresses
            string[] licActInfo = new string[4] { "", "", "", "" };
            //is matching
            bool[] bMatch = new bool[4];
            string[] tokens;
            bool splitTokensSize;

            VerifyResult ret;

            do
            {
                var licenseText = NCCryptoCode.Decode(szAuthKey).ToString();

                tokens = licenseText.Split(':');
                splitTokensSize = tokens.Length == 0;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrLicScheme;
                    break;
                }

                var licType = tokens[0];
                licType.ToLower();
                // Only the first character of token 0 as written is tested. A 'c' means Client and
                // anything else means Enterprise, so the key must agree with the type set through
                // SetLicenseType.
                var bCType = licType[0] == 'c' ? LicenseType.Client : LicenseType.Enterprise;

                if (bCType != GetLicenseType())
                {
                    ret = VerifyResult.ErrLicScheme;
                    break;
                }

                splitTokensSize = tokens.Length < 2;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                var curComp = tokens[1];

                // The host name in the key is compared without regard to case with
                // MachineInfo.ComputerName, or with Environment.MachineName when that is null.
                var hostname = MachineInfo.ComputerName;
                if (hostname == null)
                {
                    hostname = Environment.MachineName;
                }

                if (!curComp.Equals(hostname, StringComparison.OrdinalIgnoreCase))
                {

                    ret = VerifyResult.ErrKey;
                    break;
                }


                // The previous core count must parse as an int greater than zero. It is stored on
                // the product only after it passes.
                var prevPhysicalCores = tokens[2];
                if (!ValidatePositiveInt(prevPhysicalCores))
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }
                actData.LicenseProperties.Product.PrevPhysicalCores = prevPhysicalCores;

                var prevLicenses = tokens[3];
                if (!ValidatePositiveInt(prevLicenses))
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }
                actData.LicenseProperties.Product.PrevLicenses = prevLicenses;

                // The version token must equal the product's Version.ToString() exactly, apart
                // from letter case.
                var curVer = tokens[4];
                var expVersion = actData.LicenseProperties.Product.Version.ToString();

                if (!curVer.Equals(expVersion, StringComparison.OrdinalIgnoreCase))
                {
                    ret = VerifyResult.ErrVersion;
                    break;
                }

                splitTokensSize = tokens.Length < 6;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                // Containment is accepted in either direction. For example, key edition
                // "Enterprise" and product edition "EnterpriseEval" pass, because the second
                // contains the first.
                var curType = tokens[5];
                if (!(curType.Contains(actData.LicenseProperties.Product.Edition) || actData.LicenseProperties.Product.Edition.Contains(curType)))
                {
                    ret = VerifyResult.ErrEdition;
                    break;
                }

                splitTokensSize = tokens.Length < 7;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                var curExpiryDate = tokens[6];

                splitTokensSize = tokens.Length < 8;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                var curInstallType = tokens[7];

                splitTokensSize = tokens.Length < 9;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }

                // ActivationId is set before the MAC check, so it keeps this key's value even when
                // ErrMac is returned.
                ActivationId = tokens[8];

                // Up to four MAC addresses follow the activation id. Missing slots stay empty
                // strings and never count as a match.
                if (tokens.Length > 9)
                {
                    licActInfo[0] = tokens[9] ?? string.Empty;
                }
                if (tokens.Length > 10)
                {
                    licActInfo[1] = tokens[10] ?? string.Empty;
                }
                if (tokens.Length > 11)
                {
                    licActInfo[2] = tokens[11] ?? string.Empty;
                }
                if (tokens.Length > 12)
                {
                    licActInfo[3] = tokens[12] ?? string.Empty;
                }

                // Only interfaces that are up are listed. PhysicalAddress.ToString gives uppercase
                // hex with no separators, which is why the uppercased stored value is also tried.
                var macList = GetAllMacAddresses().ToList();

                int i = 0;
                foreach (var mac in licActInfo)
                {
                    if (!string.IsNullOrEmpty(mac))
                        bMatch[i] = (macList.Contains(mac)) || (macList.Contains(mac.ToUpper()));

                    i++;
                }

                if (tokens.Length > 21 && !string.IsNullOrEmpty(tokens[21]))
                {
                    SubscriptionId = tokens[21];
                }

                // One matching address out of the four is enough to pass.
                if (bMatch.Contains(true))
                {
                    // During deactivation all four slots, blanks included, are copied into
                    // MachineInfo.MacAddresses, overwriting its first four entries.
                    if (actData.IsDeactivation)
                    {
                        MachineInfo.MacAddresses[0] = licActInfo[0];
                        MachineInfo.MacAddresses[1] = licActInfo[1];
                        MachineInfo.MacAddresses[2] = licActInfo[2];
                        MachineInfo.MacAddresses[3] = licActInfo[3];
                    }

                    ret = VerifyResult.Ok;
                    break;
                }

                ret = VerifyResult.ErrMac;
            } while (false);

            return ret;
        }

        /// <summary>
        /// Follows the same steps and results as VerifyAuthKey, except that the core and license
        /// tokens are stored without the positive-integer check. It likewise sets ActivationId,
        /// SubscriptionId and, on deactivation, MachineInfo.MacAddresses.
        /// </summary>
        internal static VerifyResult VerifyDeactivateAuthKey(string szAuthKey, ActData actData)
        {
            //the MAC addresses
            string[] licActInfo = new string[4] { "", "", "", "" };
            //is matching
            bool[] bMatch = new bool[4];
            string[] tokens;
            bool splitTokensSize;

            VerifyResult ret;

            do
            {
                var licenseText = NCCryptoCode.Decode(szAuthKey).ToString();

                tokens = licenseText.Split(':');
                splitTokensSize = tokens.Length == 0;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrLicScheme;
                    break;
                }

                var licType = tokens[0];
                licType.ToLower();
                var bCType = licType[0] == 'c' ? LicenseType.Client : LicenseType.Enterprise;

                if (bCType != GetLicenseType())
                {
                    ret = VerifyResult.ErrLicScheme;
                    break;
                }

                splitTokensSize = tokens.Length < 2;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                var curComp = tokens[1];

                var hostname = MachineInfo.ComputerName;
                if (hostname == null)
                {
                    hostname = Environment.MachineName;
                }

                if (!curComp.Equals(hostname, StringComparison.OrdinalIgnoreCase))
                {

                    ret = VerifyResult.ErrKey;
                    break;
                }


                // Unlike VerifyAuthKey, these two values are copied onto the product whatever they
                // contain, so zero or non-numeric counts do not block deactivation.
                var prevPhysicalCores = tokens[2];
                actData.LicenseProperties.Product.PrevPhysicalCores = prevPhysicalCores;
                var prevLicenses = tokens[3];
                actData.LicenseProperties.Product.PrevLicenses = prevLicenses;
                var curVer = tokens[4];
                var expVersion = actData.LicenseProperties.Product.Version.ToString();

                if (!curVer.Equals(expVersion, StringComparison.OrdinalIgnoreCase))
                {
                    ret = VerifyResult.ErrVersion;
                    break;
                }

                splitTokensSize = tokens.Length < 6;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                var curType = tokens[5];
                if (!(curType.Contains(actData.LicenseProperties.Product.Edition) || actData.LicenseProperties.Product.Edition.Contains(curType)))
                {
                    ret = VerifyResult.ErrEdition;
                    break;
                }

                splitTokensSize = tokens.Length < 7;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                var curExpiryDate = tokens[6];

                splitTokensSize = tokens.Length < 8;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }


                var curInstallType = tokens[7];

                splitTokensSize = tokens.Length < 9;

                if (splitTokensSize)
                {
                    ret = VerifyResult.ErrKey;
                    break;
                }

                ActivationId = tokens[8];


                if (tokens.Length > 9)
                {
                    licActInfo[0] = tokens[9] ?? string.Empty;
                }
                if (tokens.Length > 10)
                {
                    licActInfo[1] = tokens[10] ?? string.Empty;
                }
                if (tokens.Length > 11)
                {
                    licActInfo[2] = tokens[11] ?? string.Empty;
                }
                // DEACTIVATION_CODE_LENGTH equals 12 here, so this reads the same token index 12
                // that VerifyAuthKey reads as its fourth address.
                if (tokens.Length > DEACTIVATION_CODE_LENGTH)
                {
                    licActInfo[3] = tokens[DEACTIVATION_CODE_LENGTH] ?? string.Empty;
                }

                var macList = GetAllMacAddresses().ToList();

                int i = 0;
                foreach (var mac in licActInfo)
                {
                    if (!string.IsNullOrEmpty(mac))
                        bMatch[i] = (macList.Contains(mac)) || (macList.Contains(mac.ToUpper()));

                    i++;
                }

                if (tokens.Length > 21 && !string.IsNullOrEmpty(tokens[21]))
                {
                    SubscriptionId = tokens[21];
                }

                // Deactivation needs only one of the key's addresses to belong to an interface
                // that is up.
                if (bMatch.Contains(true))
                {
                    if (actData.IsDeactivation)
                    {
                        MachineInfo.MacAddresses[0] = licActInfo[0];
                        MachineInfo.MacAddresses[1] = licActInfo[1];
                        MachineInfo.MacAddresses[2] = licActInfo[2];
                        MachineInfo.MacAddresses[3] = licActInfo[3];
                    }

                    ret = VerifyResult.Ok;
                    break;
                }

                ret = VerifyResult.ErrMac;
            } while (false);

            return ret;
        }
        /// <summary>
        /// int.Parse throws on null, non-numeric or out-of-range text, and any such exception gives
        /// false. For example, "8" is true, while "0", "-1" and "3000000000" are false.
        /// </summary>
        static bool ValidatePositiveInt(string input)
        {
            try
            {
                var value = int.Parse(input);

                return value > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidatePositiveInt but accepts zero, so "0" gives true.
        /// </summary>
        static bool ValidateNonNegativeInt(string input)
        {
            try
            {
                var value = int.Parse(input);

                return value >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The query is lazy. Callers call ToList so the interfaces are enumerated once, at the
        /// moment of the check.
        /// </summary>
        private static IEnumerable<string> GetAllMacAddresses()
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString());
        }
        /// <summary>
        /// Deactivate On-Premise (Client-Server/Local Enterprise)
        /// </summary>
        /// <returns>0 if deactivation is successful, -1 otherwise.
        /// Updates the Activation Data (in Registry) with blank values for License Key and Authentication Code.</returns>
        internal static int Deactivate(ActData actData)
        {
            int ret;

            do
            {
                ret = 0;
                actData.LicenseProperties.UserInfo.LicenseKey = "";
                actData.LicenseProperties.UserInfo.AuthCode = "";
                actData.Save();
            } while (false);

            return ret;
        }

        /// <summary>
        /// Deactivates a NCache cloud machine (Enterprise / Professional)
        /// </summary>
        internal static void DeactivateCloudMachine(ActData actData)
        {
            do
            {
                actData.LicenseProperties.UserInfo.AuthCode = "";
                actData.LicenseProperties.UserInfo.DeactivateCode = "";
                actData.LicenseProperties.UserInfo.CloudId = "";
                actData.Save();
            } while (false);
        }

        /// <summary>
        /// Requests if user is an admin in response to Activation Manager
        /// </summary>
        /// <returns>True, if user is Admin. False otherwise</returns>
        internal static bool IsAdmin()
        {
            bool blAdmin;

            try
            {
                RegUtil.LoadRegistry();
                blAdmin = true;
                RegUtil.Save();
            }
            catch (Exception)
            {
                blAdmin = false;
            }

            return blAdmin;
        }

        /// <summary>
        /// Reads token 6 as "M-d-yyyy" and compares only year and month. For an expiry in month 6,
        /// expiryMonth is 5, so in the same year any current month from 5 onward counts as reached,
        /// and every later year counts as reached.
        /// </summary>
        internal static bool IsExpiryDateReached(string szAuthKey)
        {
            DateTime date;
            DateTime now;
            int expiryMonth;
            int expiryYear;
            string decodedAuthCode;
            string[] tokens;
            bool splitTokensSize;

            do
            {
                if (string.IsNullOrEmpty(szAuthKey))
                {
                    return false;
                }

                decodedAuthCode = NCCryptoCode.Decode(szAuthKey).ToString();
                tokens = decodedAuthCode.Split(':');

                // An empty key or one with fewer than seven tokens counts as not expired.
                if (tokens.Length < 7 || tokens[6] == null)
                {
                    return false;
                }
                splitTokensSize = tokens.Length < 7;

                if (splitTokensSize)
                {
                    return false;
                }
                var expiryDate = tokens[6];

                // ParseExact throws FormatException if token 6 is not in this form. Nothing here
                // catches it.
                date = DateTime.ParseExact(expiryDate, "M-d-yyyy", CultureInfo.InvariantCulture);
                expiryMonth = date.Month - 1;
                expiryYear = date.Year;

                now = DateTime.Now;

                if (now.Year == expiryYear)
                {
                    if (now.Month >= expiryMonth)
                        return true;
                }
                else
                {
                    if (now.Year > expiryYear)
                        return true;
                }

                return false;
            } while (false);
        }

        /// <summary>
        /// Unlike GetExpiryDate, this takes already decoded text and returns token 6. It returns
        /// null rather than an empty string when the text is empty or has fewer than seven tokens.
        /// </summary>
        internal static string ReturnExpiryDate(string decodedAuthCode)
        {
            string expiryDateDate = null;
            string[] tokens;
            bool splitTokensSize;

            do
            {
                if (string.IsNullOrEmpty(decodedAuthCode))
                    return expiryDateDate;

                tokens = decodedAuthCode.Split(':');
                splitTokensSize = tokens.Length < 7;

                if (splitTokensSize)
                {
                    return expiryDateDate;
                }

                if (tokens[6] == null)
                    return expiryDateDate;

                expiryDateDate = tokens[6];
                return expiryDateDate;

            } while (false);

        }

        /// <summary>
        /// Copies the activation id, TTL, machine UID, heartbeat flag and license kind from the
        /// response, and returns them as one encrypted string that can be stored as the cloud id.
        /// </summary>
        internal static string GetCloudId(ActivateCloudMachineResponse activateMachineResponse,
            VirtualMachineInfo vmInfo)
        {
            do
            {
                var cloudRegistry = new CloudRegistryInformation
                {
                    ActivationID = activateMachineResponse.ActivationId,
                    ActivationTTL = activateMachineResponse.ActivationTTL,
                    MachineUID = activateMachineResponse.MachineUID,
                    HeartbeatEnabled = activateMachineResponse.HeartbeatEnabled,
                    LicenseKind = activateMachineResponse.LicenseKind
                };

                var encryptedCloudId = cloudRegistry.EncryptCloudInfo();

                return encryptedCloudId;
            } while (false);
        }

        /// <summary>
        /// Decodes the install code and appends the edition found in it. For example, product name
        /// "P", an install code whose text contains "Enterprise", and version "5" give "P
        /// Enterprise 5". Enterprise is checked before Professional, and with neither the result is
        /// name plus version.
        /// </summary>
        internal static string GetNCacheVersion(Product product)
        {
            var productText = product.ProductName;
            var installationType = NCCryptoCode.Decode(product.InstallCode).ToString();

            if (installationType.Contains("Enterprise"))
                productText += " Enterprise ";
            else if (installationType.Contains("Professional"))
                productText += " Professional ";

            productText += product.Version;

            return productText;
        }

        /// <summary>
        /// Case-sensitive substring test on the decoded install code. Either word anywhere in the
        /// text gives true.
        /// </summary>
        public static bool IsClientOrDevInstallation(string installCode)
        {
            var installationType = NCCryptoCode.Decode(installCode).ToString();

            if (installationType.Contains("Client") || installationType.Contains("Development"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns token 21 of the decoded code, or null when the code is empty or has 21 or fewer
        /// tokens. Unlike the Verify methods, it does not set the SubscriptionId property.
        /// </summary>
        internal static string GetSubscriptionId(string authCode)
        {
            string subscriptionId = null;
            bool isAuthCodeExist;
            string decodedAuthCode;
            string[] tokens;
            bool splitTokensSize;

            isAuthCodeExist = !string.IsNullOrEmpty(authCode);

            if (isAuthCodeExist)
            {
                decodedAuthCode = NCCryptoCode.Decode(authCode).ToString();
                tokens = decodedAuthCode.Split(':');
                splitTokensSize = tokens.Length > 21;

                if (splitTokensSize)
                {
                    subscriptionId = tokens[21];
                }
            }

            return subscriptionId;
        }

        /// <summary>
        /// True when any candidate stub path exists. An empty path list gives false.
        /// </summary>
        public static bool StubExists()
        {
            String[] stubPath = NCEvaluation.GetStubPath();
            bool exists = false;
            for (int i = 0; i < stubPath.Length; i++)
            {
                exists = File.Exists(stubPath[i]);
                if (exists)
                    break;
            }
            return exists;
        }

        /// <summary>
        /// Validates whether environment name is valid according naming convention.
        /// Naming convention is Letters, digits, underscores and hyphens allowed. And max length should be 50.
        /// </summary>
        /// <param name="environmentName"></param>
        /// <returns></returns>
        internal static bool IsValidEnvironmentName(string environmentName)
        {
            // Enumerable.All is true for an empty string, so an empty name passes.
            // char.IsLetterOrDigit also accepts non-Latin letters and digits, and a null name
            // throws ArgumentNullException.
            var isAlphaNumeric = environmentName.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');

            // For example, "prod_01" passes, while a 51-character name or one containing a space
            // fails.
            if (environmentName.Length > 50 || !isAlphaNumeric)
                return false;

            return true;
        }

        /// <summary>
        /// Gets ActivationId from the Registry
        /// </summary>
        /// <returns></returns>
        internal static string GetActivationIdFromRegistry()
        {
            string activationId = null;
            Guid id;
            string authCodeString;
            string[] tokens;
            bool isAuthCodeExist;
            bool splitTokensSize;
            string decodedAuthCode;

            do
            {
                // A new GUID is the fallback, so when there is no usable auth code each call
                // returns a different id.
                id = Guid.NewGuid();
                authCodeString = RegUtil.LicenseProperties.UserInfo.AuthCode;
                activationId = id.ToString();
                isAuthCodeExist = !string.IsNullOrEmpty(authCodeString);

                if (!isAuthCodeExist)
                {
                    break;
                }

                decodedAuthCode = NCCryptoCode.Decode(authCodeString).ToString();
                tokens = decodedAuthCode.Split(':');
                // Token 8 is the activation id, the same position the Verify methods read. With
                // nine or more tokens it replaces the GUID.
                splitTokensSize = tokens.Length > 8;

                if (splitTokensSize)
                {
                    activationId = tokens[8];
                }

            } while (false);

            return activationId;
        }

        /// <summary>
        /// Get Expiry days from expiryDate
        /// </summary>
        /// <param name="expirydays"></param>
        /// <returns></returns>
        private static int GetExpirationDays(string expirydays)
        {
            CultureInfo provider;
            DateTime date;
            int expiryDays;
            TimeSpan diff;
            int evalDays;

            do
            {

                provider = CultureInfo.InvariantCulture;
                DateTime exp = DateTime.ParseExact(expirydays, "yyyy-MM-dd", provider);
                DateTime now = DateTime.Now;

                // Both values are at midnight, so the difference is a whole number of days and
                // Days loses nothing.
                diff = exp.Subtract(now.Date);
                expiryDays = diff.Days;
                evalDays = expiryDays;

            } while (false);

            return evalDays;
        }
        /// <summary>
        /// Checks a decoded evaluation key. It returns 0 when valid, -1 when a supplied email
        /// differs from token 1, and -2 for anything else: fewer than four tokens, a type other
        /// than "ncachecloud", an expiry more than 62 days ahead, or a version mismatch.
        /// </summary>
        private static int VerifyEvalKey(string[] decodedData, string email)
        {
            string decodedAccountType = null;
            string decodedEmail = null;
            string decodedExpirydate = null;
            string decodedVersion = null;
            string versionDigits = null;

            if (decodedData.Length < 4)
            {
                return -2;
            }

            decodedAccountType = decodedData[0];

            decodedEmail = decodedData[1];
            decodedExpirydate = decodedData[2];
            decodedVersion = decodedData[3];

            // Removes the dots from the version token. For example, "5.3.1" becomes "531", which
            // is then compared with the formatted running version as text.
            foreach (char versionChar in decodedVersion)
            {
                if (versionChar != '.')
                    versionDigits += versionChar.ToString();
            }

            if (decodedAccountType == "ncachecloud")
            {
                // A null email skips the comparison, so only a non-null email that differs causes
                // -1.
                if (email != null && email != decodedEmail)
                {
                    return -1;
                }

                if (GetExpirationDays(decodedExpirydate) > 62)
                {
                    return -2;
                }

                if (versionDigits != Alachisoft.NCache.Common.Monitoring.Version.GetFormattedVersion().ToString())
                {
                    return -2;
                }

                return 0;
            }

            return -2;
        }


        /// <summary>
        /// Registers Evaluation key on the current machine.
        /// </summary>
        /// <param name="evaluationKey"></param>
        /// <returns></returns>
        internal static string RegisterNCacheEvaluation(string evaluationKey, string email, string fname,
            string lname, string comapany, ActData activationData, bool updateMac)
        {
            int ret;
            int key_ret;
            string[] tokens;
            bool success = false;

            string host = null;
            string url = null;

            try
            {
                var expiryDecryptedKey = NCCryptoCode.Decode(evaluationKey).ToString();
                tokens = expiryDecryptedKey.Split(':');
                key_ret = VerifyEvalKey(tokens, email);

                if (key_ret == -1)
                {
                    return string.Format("Evaluation failure, invalid Authentication Key..." + Environment.NewLine + " Please get a valid Authentication Key and try again later.");
                }

                if (key_ret == -2)
                {
                    return "An eval key already exists, kindly deactive previous key to continue.";
                }

                host = AppUtil.GetHost();
                url = "api/Account/GenerateEvalKey";

                // When token 4 contains "staging", that token becomes the request path, the cloud
                // host is used, and the flag is passed on to the request.
                if (tokens.Length > 4 && tokens[4].Contains("staging"))
                {
                    success = true;
                    url = tokens[4];
                    host = AppUtil.GetCloudHost();
                }
                var response = StubDll.Common.ExecuteEvaluationRequest(evaluationKey, host, url, success);

                // Only in the staging case is the install type switched to SaaS and the response's
                // error returned. Otherwise the code goes straight on to decode response.Key.
                if (success)
                {
                    StoreInstallTypeForSaaSInstallation();
                    if (response.Error != null)
                    {
                        return response.Error;
                    }
                }

                var decodedkey = NCCryptoCode.Decode(response.Key).ToString();

                tokens = decodedkey.Split(':');

                // The third token of the returned key is an expiry in "yyyy-MM-dd" form.
                // CreateStub returns the days left, and a negative count leads to "Internal
                // Error.".
                ret = CreateStub(tokens[2], updateMac);

                if (ret >= 0)
                {
                    bool containsValue;
                    // The extension hint is shown only when the response is marked updated and
                    // carries a message other than one containing "Registered Successfully".
                    if (response.Updated)
                        containsValue = !string.IsNullOrEmpty(response.Message) && !response.Message.Contains("Registered Successfully");
                    else
                        containsValue = false;

                    if (containsValue)
                    {
                        return string.Format("Evaluation successful Authentication Key will expire at {1} Extend the product by using evaluation key {0} and get new extension on email", response.Message, ServiceConfiguration.BindToClusterIP);
                    }
                    else
                    {
                        return string.Format("Evaluation successful Authentication Key will expire at {0}", ServiceConfiguration.BindToClusterIP);
                    }
                }

                return "Internal Error.";
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing the key or the response, becomes a
                // failure message naming only the exception type.
                return string.Format("Evaluation failure " + ex.GetType().ToString() + " is thrown ", new[] { "" });
            }
        }

        /// <summary>
        /// Creates activation data, applies the extension key for product id 0, and turns the
        /// boolean result or any exception into a user-facing message.
        /// </summary>
        internal static string ExtendNCacheEvaluation(string extensionKey)
        {
            string response = string.Empty;
            try
            {
                bool extendResponse;

                // The license properties from this activation data are what SaveExtensionCode
                // later writes to the registry.
                var activationData = ActData.CreateActivationData(null);

                extendResponse = ExtendEvaluation(extensionKey, activationData.LicenseProperties, 0);

                if (extendResponse)
                    response = string.Format("Evaluation extension success.....1 day will be added only if any other extension key is not used in last 3 days." + Environment.NewLine, new[] { "" });
                else
                    response = string.Format("Evaluation extension failure, kindly provide a valid evaluation extension key.." + Environment.NewLine, new[] { "" });


            }
            catch (Exception e)
            {
                response = string.Format("Evaluation extension failure " + e.GetType().ToString() + "  is thrown ", new[] { "" });
            }
            return response;
        }

        /// <summary>
        /// Turns an expiry date into days left and initializes a new stub with that count. The stub
        /// is initialized even when the count is negative, and the count is returned so the caller
        /// can decide success.
        /// </summary>
        internal static int CreateStub(string date, bool updateMac)
        {
            int diffFromToday;
            StubDll.StubDll stubDll;
            int expiryDate;

            diffFromToday = GetExpirationDays(date);

            expiryDate = diffFromToday;

            stubDll = new StubDll.StubDll();

            stubDll.InitializeStub(0, diffFromToday, RegUtil.ServerEditionId, false, false, updateMac);

            return expiryDate;
        }

        /// <summary>
        /// Changes an evaluation install type to the matching SaaS install type
        /// </summary>
        public static void StoreInstallTypeForSaaSInstallation()
        {
            // Enterprise is checked first, so an install type containing both words becomes
            // "EnterpriseSaaS". Any other type is left as it is.
            if (RegUtil.LicenseProperties.Product.InstallType.Contains("EnterpriseEval"))
            {
                RegUtil.LicenseProperties.Product.InstallType = "EnterpriseSaaS";
            }
            else if (RegUtil.LicenseProperties.Product.InstallType.Contains("ProfessionalEval"))
            {
                RegUtil.LicenseProperties.Product.InstallType = "ProfessionalSaaS";
            }

            // Saves the registry whether or not the install type changed.
            RegUtil.Save();
        }
    }
}
