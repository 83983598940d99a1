/*
 * Reads the stored license through RegUtil, keeps it on an ActData instance, and combines it with
 * machine details into activation text. CreateActivationData builds the instance and runs Load,
 * which fills LicenseProperties from the registry and then attaches a new DeploymentInfo. ToXml
 * and ToLinearText read that DeploymentInfo, so they depend on Load having reached that step. Save
 * pushes the same LicenseProperties back into RegUtil and persists them. IsNewReactiveInfo
 * compares the saved previous counts against the current machine.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Licensing.Logging;
using Alachisoft.NCache.Licensing.Crypto;

namespace Alachisoft.NCache.NActivateCommon
{
    public class ActData
    {
        private ILogger _logger;

        /// <summary>
        /// Returns null when Load fails, unless properties were loaded and the edition starts with
        /// "Silver". In that case the partly loaded instance is still returned, with only an
        /// informational log.
        /// </summary>
        public static ActData CreateActivationData(ILogger logger = null)
        {
            ActData actData = new ActData(logger);
            int result = actData.Load();
            if (result < 0)
            {
                if (actData.LicenseProperties != null && actData.LicenseProperties.Product.Edition.StartsWith("Silver"))
                {
                    if (logger != null) logger.LogInformation("Trial version is expired.!");
                }
                else
                {
                    if (logger != null) logger.LogError("Licensing:ActData.LoadRegistry: Product not found");
                    return null;
                }
            }
            return actData;
        }
        private ActData(ILogger logger)
        {
            _logger = logger;
        }

        public LicenseProperties LicenseProperties { get; private set; }
        public bool IsCloudActivation { get; set; }
        public bool IsDeactivation { get; set; }
        /// <summary>
        /// Any failure in LoadProductAndUserInfo returns -1 before InitializeDeploymentInfo runs,
        /// so a failed load never gets a DeploymentInfo from this method. A result of 0 means the
        /// properties and the deployment info are both set.
        /// </summary>
        internal int Load()
        {
            int lResult = 0;
            if (LoadProductAndUserInfo() < 0)
            {
                lResult = -1;
                if (lResult != 0)
                {
                    return lResult;
                }
            }
            InitializeDeploymentInfo();
            return lResult;
        }
        /// <summary>
        /// Initialized DeploymentInfo object
        /// </summary>
        private void InitializeDeploymentInfo()
        {
            this.LicenseProperties.DeploymentInfo = new DeploymentInfo();
        }
        /// <summary>
        /// Returns -1 when the registry yields no properties or no product, and LicenseProperties
        /// then stays unset. It also returns -1 when VersionId is -1, but by then LicenseProperties
        /// has already been assigned, which is what lets CreateActivationData inspect the edition.
        /// </summary>
        private int LoadProductAndUserInfo()
        {
            RegUtil.LoadRegistry();
            if (RegUtil.LicenseProperties == null || RegUtil.LicenseProperties.Product == null)
            {
                return -1;
            }

            LicenseProperties = RegUtil.LicenseProperties;

            if (string.IsNullOrEmpty(this.LicenseProperties.Product.ActivationId))
            {
                this.LicenseProperties.Product.ActivationId = this.GetActivationCode(this.LicenseProperties.UserInfo.AuthCode);
                this.LicenseProperties.Product.ActivationId = Guid.NewGuid().ToString();
            }

            // Cloud activation is flagged only when an auth code exists and a subscription id can
            // be extracted from it; otherwise IsCloudActivation keeps its prior value, false by
            // default.
            if (!string.IsNullOrEmpty(LicenseProperties.UserInfo.AuthCode) && !string.IsNullOrEmpty(Common.GetSubscriptionId(LicenseProperties.UserInfo.AuthCode)))
                IsCloudActivation = true;

            if (this.LicenseProperties.Product.VersionId == -1)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Places this instance's properties into RegUtil's static slot before saving, so edits
        /// made here, such as a generated ActivationId, are what get persisted.
        /// </summary>
        public void Save()
        {
            RegUtil.LicenseProperties = this.LicenseProperties;
            RegUtil.Save();
        }
        /// <summary>
        /// Returns and validates ActivationCode for given authentication key.
        /// </summary>
        /// <param name="szAuthKey"></param>
        /// <returns></returns>
        private string GetActivationCode(string szAuthKey)
        {
            // Yields an empty string when the key is missing or VerifyAuthKey returns non-zero.
            // The decoded key is colon-separated and its ninth field (index 8) is returned: a key
            // decoding to "a:b:c:d:e:f:g:h:i" gives "i", while fewer than nine fields gives an
            // empty string.
            if (string.IsNullOrEmpty(szAuthKey))
            {
                return string.Empty;
            }

            if (Common.VerifyAuthKey(szAuthKey, this) != 0)
                return "";

            string szConvertedAuthKey = NCCryptoCode.Decode(szAuthKey).ToString();
            string[] authKeyTokens = szConvertedAuthKey.Split(':');

            if (authKeyTokens.Length < 9)
            {
                return string.Empty;
            }
            else
            {
                return authKeyTokens[8];
            }
        }

        public bool IsNewReactiveInfo()
        {
            if (LicenseProperties.Product.PrevLicenses == null || LicenseProperties.Product.PrevPhysicalCores == null)
                throw new Exception("Reactive Information does not exist");

            // int.Parse throws on null or non-numeric text, and PrevLogicalCores is parsed without
            // a null check, so a missing or malformed value there throws as well.
            int prevLicenses = int.Parse(LicenseProperties.Product.PrevLicenses);
            int prevPhysicalCores = int.Parse(LicenseProperties.Product.PrevPhysicalCores);
            int prevLogicalCores = int.Parse(LicenseProperties.Product.PrevLogicalCores);

            // True when the auth code's expiry date is reached or the machine now reports more
            // licenses than before. For example, a previous count of 2 and a current count of 4
            // returns true, while equal counts before expiry return false.
            if (Common.IsExpiryDateReached(LicenseProperties.UserInfo.AuthCode) ||
                prevLicenses < MachineInfo.Licenses)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Places the fragments under one root in a fixed order: product, user info, machine,
        /// deployment. The product fragment also carries the license key and the deactivate code.
        /// </summary>
        string ToXml()
        {
            string license = null, lResult = String.Format(@"<?xml version=""1.0"" encoding=""utf-16""?><root>{0}{1}{2}{3}</root>",
                    this.LicenseProperties.Product.ToXml(this.LicenseProperties.UserInfo.LicenseKey, this.LicenseProperties.UserInfo.DeactivateCode),
                    this.LicenseProperties.UserInfo.ToXml(),
                    MachineInfo.ToXml(),
                    this.LicenseProperties.DeploymentInfo.ToXml());
            license = lResult;
            return license;
        }

        public string ToLinearText()
        {
            string license = null;

            // When logging is enabled, the XML is appended with a timestamp to ActData.txt,
            // resolved against the current working directory. Write errors are only logged, so the
            // activation text is still produced.
            if (MachineInfo.CreateLog)
            {
                string data = ToXml();
                string fileName = "ActData.txt";
                try
                {
                    System.IO.File.AppendAllText(fileName, Environment.NewLine);
                    System.IO.File.AppendAllText(fileName, "\t" + DateTime.Now.ToString());
                    System.IO.File.AppendAllText(fileName, Environment.NewLine);
                    System.IO.File.AppendAllText(fileName, data);
                }
                catch (Exception ex)
                {
                    if (_logger != null) _logger.LogError(ex.Message);
                }
            }

            string authKey = LicenseProperties.UserInfo.LicenseKey;
            string lResult;
            // Uses the same four parts as ToXml in the same order, each encoded separately and
            // then joined with colons.
            lResult = string.Format("{0}:{1}:{2}:{3}",
                     NCCryptoCode.Encode(this.LicenseProperties.Product.ToLinearText(authKey, LicenseProperties.UserInfo.DeactivateCode)),
                     NCCryptoCode.Encode(this.LicenseProperties.UserInfo.ToLinearText()),
                     NCCryptoCode.Encode(MachineInfo.ToLinearText()),
                     NCCryptoCode.Encode(LicenseProperties.DeploymentInfo.ToLinearText()));
            license = lResult;
            return license;
        }
    }
}
