/*
 * Builds command-line argument strings for evaluation registration, activation and deactivation,
 * runs each through a LicenseRenewalExecutor and returns the text that Execute produces. Before
 * registering or activating, it picks one of the fixed install codes from the install type and the
 * role passed in. It writes that code to the registry and reloads the registry, the
 * installation-type provider and the install-code cache. Failures in that install-code step reach
 * the caller, while failures once the executor step begins are swallowed, and the message gathered
 * so far is returned. Decode, Decodeb and Decryptb turn a key back into text for the evaluation
 * log.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Util;
using System;
using System.Text;

namespace Alachisoft.NCache.Management.Util
{
    public class LicensingHelper
    {
        #region Private Members
        /// <summary>
        /// Six fixed install codes, one for each platform (.NET or Java) and role (server, client,
        /// developer); GetInstallCode picks one of them and UpdateInstallCode writes it.
        /// </summary>
        private const string DOTNETSERVERINSTALLCODE = "p2exJ2fWV2GQ4DGwg7cSMxP3N5a3";
        private const string DOTNETCLIENTINSTALLCODE = "p2exR2fWV2GQ4DGwg7cSMxP3N5a3";
        private const string DOTNETDEVELOPERINSTALLCODE = "p2exN9f2ceDwAaB0pyIjY+cHhkc=";

        private const string JAVASERVERINSTALLCODE = "p2exJ2fWV2GQ4DFXEnMyl3JTM9fXdpc=";
        private const string JAVACLIENTINSTALLCODE = "p2exR2fWV2GQ4DFXEnMyl3JTM9fXdpc=";

        private const string JAVADEVELOPERINSTALLCODE = "p2exN9f2ceDwAUflYwKHAkMDxydmpw==";
        #endregion

        /// <summary>
        /// An installCode passed in is used as is; otherwise the install type (from installType, or
        /// from the registry when empty) and registerAs choose one. The code is written before the
        /// executor runs, so the registration sees the new installation type.
        /// </summary>
        public static string RegisterNCacheEvaluation(string key, string offlineCode, string installType, string registerAs, string installCode = null, string installTypeAsEnv = null)
        {
            try
            {
                if (string.IsNullOrEmpty(installCode))
                {
                    if (string.IsNullOrEmpty(installType))
                    {
                        installType = GetInstallType();
                    }
                    installCode = GetInstallCode(installType, registerAs);
                }
                UpdateInstallCode(installCode);
            }
            catch (Exception)
            {
                throw;
            }
            // Stays empty when the executor throws, so callers get "" rather than an exception.
            string message = "";

            try
            {

                StringBuilder args = new StringBuilder();

                // Every token is followed by one space. For key "K" and no offline code, the
                // result is "-RegisterNCacheForEvaluation /k K -EvaluationKey -OfflineEvalKey ".
                args.Append("-RegisterNCacheForEvaluation").Append(" ");

                if (!string.IsNullOrEmpty(key))
                {
                    args.Append("/k").Append(" ").Append(key).Append(" ");
                }

                if (!string.IsNullOrEmpty(offlineCode))
                {
                    args.Append("/o").Append(" ").Append(offlineCode).Append(" ");
                }

                args.Append("-EvaluationKey").Append(" ");
                args.Append("-OfflineEvalKey").Append(" ");

                LicenseRenewalExecutor renewer = new LicenseRenewalExecutor(args.ToString());

                message = renewer.Execute();
                // The new ServerLicenseInfo object is not kept; only its construction happens
                // here.
                new Alachisoft.NCache.Management.Management.ServerLicenseInfo(throwException: false);
                // Takes the second ':'-separated field of the decoded key. Any exception here,
                // including one from a decoded key with no colon, is caught below, and the
                // executor's message is still returned.
                EvaluationInfoLogger.LogEvaluationInformation(Decode(key).Split(':')[1], "", "", "", installTypeAsEnv);
            }
            catch (Exception)
            {
            }
            return message;
        }

        /// <summary>
        /// Unlike registration, the install code is always rebuilt from the registry's install type
        /// and registerAs. A developer installation returns a fixed message before any executor
        /// runs. An UnauthorizedAccessException from the registry write is rethrown with a
        /// root-privileges message.
        /// </summary>
        public static string ActivateNCache(string key, string authCode, bool reactivation, bool manualActivation, string environment, int clients, string registerAs, string licenseDuration= "standard",bool recurring = false, bool local = false, string installTypeAsEnv = null)
        {
            try
            {
                UpdateInstallCode(GetInstallCode(GetInstallType(), registerAs));

                if (InstallationTypeProvider.Provider.IsDeveloperInstallation)
                    return "Activation is not required for DEV installation.";
            }
            catch (UnauthorizedAccessException)
            {
                throw new UnauthorizedAccessException("Activation requires root privileges.");
            }
            catch (Exception)
            {
                throw;
            }
            string message = "";

            try
            {
                StringBuilder args = new StringBuilder();

                // /k and /ld are always sent, even for an empty key; licenseDuration falls back to
                // "standard" when not given.
                args.Append("/k").Append(" ").Append(key).Append(" ");

                args.Append("/ld").Append(" ").Append(licenseDuration).Append(" ");

                if (!string.IsNullOrEmpty(authCode))
                {
                    args.Append("/auth").Append(" ").Append(authCode).Append(" ");
                }

                if (!string.IsNullOrEmpty(environment))
                {
                    // Environment and installtype values are wrapped in quotes so that a value
                    // with spaces stays one argument.
                    args.Append("/environment").Append(" \"").Append(environment).Append("\" ");
                }
                if (!string.IsNullOrEmpty(installTypeAsEnv))
                {
                    args.Append("/installtype").Append(" \"").Append(installTypeAsEnv).Append("\" ");
                }

                // -1 means "no client count", and the /clients switch is omitted.
                if (clients != -1)
                {
                    args.Append("/clients").Append(" ").Append(clients).Append(" ");
                }

                if (reactivation) args.Append("/r").Append(" ");
                if (manualActivation) args.Append("/m").Append(" ");

                if (recurring) args.Append("/recurring").Append(" ");
                if (local) args.Append("/local").Append(" ");

                args.Append("/nologo").Append(" ");


                LicenseRenewalExecutor renewer = new LicenseRenewalExecutor(args.ToString());

                message = renewer.Execute();
                new Alachisoft.NCache.Management.Management.ServerLicenseInfo(throwException: false);
            }
            catch (Exception)
            {
            }
            return message;
        }
        #region [DECODING SCRIPT]

        /// <summary>
        /// Keeps only the characters Is_base64 accepts, then reads them four at a time as base64.
        /// Each decoded byte goes through Decryptb with its running position. The result is null
        /// for an empty key.
        /// </summary>
        internal static string Decode(string installationKey)
        {
            string valToDecode = installationKey;
            int len = valToDecode.Length;
            //Here we hold the decoded value
            string pureValue = null;
            //Holds only the base64 chars of the key
            string tempXdecode = null;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    char currentChar = valToDecode[i];
                    if (Is_base64(currentChar))
                    {
                        tempXdecode += valToDecode[i].ToString();
                    }
                }

                if (tempXdecode.Length > 0)
                {
                    int tempLen = tempXdecode.Length;
                    int nCount = 0; //position of the next decoded byte

                    //we skip 4 bytes in a go (that's 3 bytes packed into base64)
                    for (int i = 0; i < tempLen; i += 4)
                    {
                        // A short final group is padded with 'A', which Decodeb maps to 0, so
                        // missing characters add zero bits.
                        byte char2 = Convert.ToByte('A');
                        byte char3 = Convert.ToByte('A');
                        byte char4 = Convert.ToByte('A');

                        byte param_char1 = Convert.ToByte((tempXdecode[i])); // get first char

                        if (i + 1 < tempLen)
                        {
                            char2 = (byte)tempXdecode[i + 1]; // get next char
                        }

                        if (i + 2 < tempLen)
                        {
                            char3 = (byte)tempXdecode[i + 2]; // get next char
                        }

                        if (i + 3 < tempLen)
                        {
                            char4 = (byte)tempXdecode[i + 3]; // get next char
                        }

                        int d1 = 0;
                        int d2 = 0;
                        int d3 = 0;
                        int d4 = 0;

                        d1 = Decodeb(param_char1);
                        d2 = Decodeb(char2);
                        d3 = Decodeb(char3);
                        d4 = Decodeb(char4);

                        // The first byte is d1's six bits plus d2's top two; the second and third
                        // are skipped when their character is '=' (61). For the group "QQ==": d1 =
                        // d2 = 16, giving (16<<2)|(16>>4) = 65, and then Decryptb(65, 0).
                        pureValue += ((char)Decryptb((((d1) << 2) | ((d2) >> 4)), nCount)).ToString();

                        if ((char3) != 61)
                            pureValue += ((char)Decryptb((((d2) & (15)) << 4) | ((d3) >> 2), nCount + 1)).ToString();
                        if ((char4) != 61)
                        {
                            pureValue += ((char)Decryptb((((d3) & (3)) << 6) | (d4), nCount + 2)).ToString();
                        }
                        // Advances by three per group even when padding dropped bytes, so the
                        // position passed to Decryptb depends only on the group index.
                        nCount += 3;
                    }
                }
            }
            return pureValue;
        }

        /// <summary>
        /// Accepts A–Z, a–z, 0–9, '+', '/' and '='; everything else in the key is dropped before
        /// decoding.
        /// </summary>
        private static bool Is_base64(char c)
        {
            if ((c >= 65) && (c <= 90)) return true;
            if ((c >= 97) && (c <= 122)) return true;
            if ((c >= 48) && (c <= 57)) return true;
            if (c == '+') return true;
            if (c == '/') return true;
            if (c == '=') return true;

            return false;
        }

        /// <summary>
        /// Gives the base64 index of a character. Any character not matched above, including '/'
        /// and '=', yields 63; '=' is instead handled by the 61 checks in Decode.
        /// </summary>
        private static int Decodeb(byte c)
        {
            if ((c >= 65) && (c <= 90)) return c - 65;
            if ((c >= 97) && (c <= 122)) return c - 97 + 26;
            if ((c >= 48) && (c <= 57)) return c - 48 + 52;
            if (c == 43) return 62;

            return 63;
        }

        /// <summary>
        /// Swaps the two nibbles of b, XORs with ((51 + ncount) % 254) + 1, and keeps the low byte.
        /// For b = 65 (0x41) and ncount 0: the swap gives 0x14 = 20, and 20 XOR 52 = 32. At ncount
        /// 203 the XOR value wraps to 1.
        /// </summary>
        private static int Decryptb(int b, int ncount)
        {
            //b = (abcd1234) currently
            //convert it to (1234abcd) first; then to ASCII
            int temp = b;

            int y = temp & 15;// y = abcd1234 and 00001111 == 00001234
            int x = (temp >> 4) & 15;//x = temp>>4 = 0000abcd and 00001111 == 0000abcd

            //now produce 1234abcd
            int final = (y << 4) | x;

            return (0xff & ((final) ^ ((((51 + ncount) % 254) + 1))));// xor with a shuffling value between 1-255 to return the original char value
        }
        #endregion

        /// <summary>
        /// The order matters: the registry is written and reloaded before the provider and
        /// install-code cache reload. ActivateNCache reads IsDeveloperInstallation right after this
        /// call.
        /// </summary>
        private static void UpdateInstallCode(string installCode)
        {
            RegUtil.UpdateInstallCode(installCode);
            RegUtil.LoadRegistry();
            InstallationTypeProvider.Provider.ReloadProvider();
            MiscUtil.ReloadInstallCode();
        }

        /// <summary>
        /// Leaves the install code unchanged. The key is optional, /d always selects deactivation,
        /// and any failure returns "".
        /// </summary>
        public static string DeactivateNCache(string key, bool manualDeactivation)
        {
            string message = "";

            try
            {
                StringBuilder args = new StringBuilder();

                if (!string.IsNullOrEmpty(key))
                {
                    args.Append("/k").Append(" ").Append(key).Append(" ");
                }

                args.Append("/d").Append(" ");

                if (manualDeactivation) args.Append("/m").Append(" ");

                args.Append("/nologo").Append(" ");

                LicenseRenewalExecutor renewer = new LicenseRenewalExecutor(args.ToString());

                message = renewer.Execute();
            }
            catch (Exception)
            {
            }
            return message;
        }

        #region GetInstallCode
        /// <summary>
        /// The platform is chosen by a case-insensitive "java" substring of the install type.
        /// registerAs is matched exactly and is case-sensitive, so any other value, including null,
        /// gets the client code.
        /// </summary>
        private static string GetInstallCode(string installationType, string registerAs)
        {
            if (installationType.ToLower().Contains("java"))
            {
                switch (registerAs)
                {
                    case "Cache Server":
                    case "Server":
                        return JAVASERVERINSTALLCODE;

                    case "Developer":
                        return JAVADEVELOPERINSTALLCODE;

                    case "Remote Client":
                    case "Client":
                    default:
                        return JAVACLIENTINSTALLCODE;
                }
            }
            else
            {
                switch (registerAs)
                {
                    case "Cache Server":
                    case "Server":
                        return DOTNETSERVERINSTALLCODE;

                    case "Developer":
                        return DOTNETDEVELOPERINSTALLCODE;

                    case "Remote Client":
                    case "Client":
                    default:
                        return DOTNETCLIENTINSTALLCODE;
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads the install type from the registry in its formatted form.
        /// </summary>
        private static string GetInstallType()
        {
            return RegUtil.GetCompatibleInstallTypeFormatted();
        }
    }
}
