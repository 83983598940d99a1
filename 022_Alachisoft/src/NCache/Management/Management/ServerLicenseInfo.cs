using System;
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
        /// <param name="throwException">False: a store that cannot be read leaves the fields empty instead of throwing.</param>
        public ServerLicenseInfo(bool throwException = true)
        {
            try
            {
                RegUtil.LoadRegistry();
            }
            catch (Exception)
            {
                if (throwException) throw;
                return;
            }
            Product product = RegUtil.LicenseProperties.Product;
            if (product == null) return;
            EditionID = product.Edition;
            InstallationType = product.InstallType;
            InstallationVersion = product.Version;
            ISReactivated = product.Reactivation;
            LicenseDuration = product.LicenseDuration;
        }

        public string EditionID { get; set; }

        public string InstallationType { get; set; }

        public string InstallationVersion { get; set; }

        public bool ISReactivated { get; set; }

        public string LicenseDuration { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(EditionID);
            writer.Write(InstallationType);
            writer.Write(InstallationVersion);
            writer.Write(ISReactivated);
            writer.Write(LicenseDuration);
        }

        public void Deserialize(CompactReader reader)
        {
            EditionID = reader.ReadString();
            InstallationType = reader.ReadString();
            InstallationVersion = reader.ReadString();
            ISReactivated = reader.ReadBoolean();
            LicenseDuration = reader.ReadString();
        }
    }
}
