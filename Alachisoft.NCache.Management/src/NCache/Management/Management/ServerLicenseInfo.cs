/*
 * Gathers this node's licence state in two steps when constructed: first the LicenseManager's
 * verdict (licence type, expiry, grace and evaluation figures) and the operating system, then the
 * product and user details of the registration, loaded through RegUtil. If the registry store
 * cannot be loaded, the constructor either rethrows or, with throwException false, stops with
 * EditionID empty and the remaining registration properties at their defaults. A registration
 * without a product stops it at the same point. The instance is sent between nodes and tools by
 * compact serialization, so Serialize and Deserialize must handle the same fields in the same
 * order.
 */
using System;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.Management
{
    /// <summary>
    /// The node's licence registration, read anew from its store when made. What the licence
    /// checks make of it (type, expiry) is theirs to tell.
    /// </summary>
    [Serializable]
    public class ServerLicenseInfo : ICompactSerializable
    {
        /// <param name="throwException">False: a store that cannot be read leaves the registration's fields empty instead of throwing.</param>
        public ServerLicenseInfo(bool throwException = true)
        {
            // What the node's licence checks make of the registration, whether or not it can be read.
            _licenseType = LicenseManager.LicenseMode(null);
            ExpirationInfo expiration = LicenseManager.GetExpirationInfo();
            _isPrepetual = expiration.IsPerpatual;
            _isServerOnly = expiration.IsServerOnly;
            IsTrialLicense = expiration.IsTrial;
            // Kept as ticks so it serializes as an Int64; new DateTime(_expirationDate) gives the
            // date back.
            _expirationDate = expiration.ExpirationDate.Ticks;
            _graceDays = expiration.GracePeriod;
            // Both flags come from one status, so at most one is true; any other status leaves
            // both false.
            _isExpired = expiration.ExpirationStatus == ExpirationStatus.Expired;
            _isExpiring = expiration.ExpirationStatus == ExpirationStatus.InGracePeriod;
            _expiredFromEvaluation = LicenseManager.ExpiredFromEvaluation;
            // Outside evaluation the evaluation period and date stay 0, and they are serialized as
            // 0.
            if (expiration.InEvaluation)
            {
                _evalPeriod = LicenseManager.EvaluationPeriod;
                _evaluationDate = LicenseManager.EvaluationDt.Ticks;
            }

            // Set before the load so that every early return below leaves an empty string rather
            // than null.
            EditionID = string.Empty;
            // Any platform other than Windows is reported as "Linux".
            GetOS = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows" : "Linux";
            try
            {
                RegUtil.LoadRegistry();
            }
            catch (Exception)
            {
                // With throwException false the constructor returns here, keeping the licence
                // figures already gathered above.
                if (throwException) throw;
                return;
            }
            Product product = RegUtil.LicenseProperties.Product;
            // Without a product, every registration property below keeps its default: null strings
            // and false flags.
            if (product == null) return;
            EditionID = product.Edition;
            InstallationType = product.InstallType;
            InstallationVersion = product.Version;
            ISReactivated = product.Reactivation;
            LicenseDuration = product.LicenseDuration;
            // With no user info, TrialKey and Email stay null.
            TrialKey = RegUtil.LicenseProperties.UserInfo?.TrialKey;
            Email = RegUtil.LicenseProperties.UserInfo?.Email;
            InExtendedEvaluation = product.EvalExtension;
        }

        /// <summary>The licence type the node's licence check gives.</summary>
        public LicenseManager.LicenseType _licenseType;
        public bool _isPrepetual;
        public bool _isServerOnly;
        public long _expirationDate;
        public int _graceDays;
        public bool _isExpired;
        public bool _isExpiring;
        public bool _expiredFromEvaluation;
        public int _evalPeriod;
        public long _evaluationDate;

        public LicenseManager.LicenseType LicenseType => _licenseType;

        public bool IsServerOnly => _isServerOnly;

        public bool IsTrialLicense { get; set; }

        public bool InExtendedEvaluation { get; set; }

        public string TrialKey { get; set; }

        /// <summary>The email address the node is registered to.</summary>
        public string Email { get; set; }

        public string _editionID => EditionID;

        public string EditionID { get; set; }

        public string InstallationType { get; set; }

        public string InstallationVersion { get; set; }

        public bool ISReactivated { get; set; }

        public string LicenseDuration { get; set; }

        /// <summary>The node's operating system: Windows or Linux.</summary>
        public string GetOS { get; set; }

        /// <summary>
        /// The write order here is the wire format: Deserialize reads in exactly this order and
        /// with the same types, so a new field must be added at the same position in both.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.Write(EditionID);
            writer.Write(InstallationType);
            writer.Write(InstallationVersion);
            writer.Write(ISReactivated);
            writer.Write(LicenseDuration);
            // The enum is sent as its int value and cast back on read; the cast does not check
            // that the value is a defined member.
            writer.Write((int)_licenseType);
            writer.Write(_isPrepetual);
            writer.Write(_isServerOnly);
            writer.Write(IsTrialLicense);
            writer.Write(_expirationDate);
            writer.Write(_graceDays);
            writer.Write(_isExpired);
            writer.Write(_isExpiring);
            writer.Write(_expiredFromEvaluation);
            writer.Write(_evalPeriod);
            writer.Write(_evaluationDate);
            writer.Write(InExtendedEvaluation);
            writer.Write(TrialKey);
            writer.Write(GetOS);
            writer.Write(Email);
        }

        public void Deserialize(CompactReader reader)
        {
            EditionID = reader.ReadString();
            InstallationType = reader.ReadString();
            InstallationVersion = reader.ReadString();
            ISReactivated = reader.ReadBoolean();
            LicenseDuration = reader.ReadString();
            _licenseType = (LicenseManager.LicenseType)reader.ReadInt32();
            _isPrepetual = reader.ReadBoolean();
            _isServerOnly = reader.ReadBoolean();
            IsTrialLicense = reader.ReadBoolean();
            _expirationDate = reader.ReadInt64();
            _graceDays = reader.ReadInt32();
            _isExpired = reader.ReadBoolean();
            _isExpiring = reader.ReadBoolean();
            _expiredFromEvaluation = reader.ReadBoolean();
            _evalPeriod = reader.ReadInt32();
            _evaluationDate = reader.ReadInt64();
            InExtendedEvaluation = reader.ReadBoolean();
            TrialKey = reader.ReadString();
            GetOS = reader.ReadString();
            Email = reader.ReadString();
        }
    }
}
