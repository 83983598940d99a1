/*
 * GetLicenseInfo takes a read-only snapshot of this machine's physical and logical cores, its
 * licence count, up to four adapter MAC addresses and the product version.
 */
namespace Alachisoft.NCache.Licensing
{
    /// <summary>This machine as a licence counts it, with the product version.</summary>
    public class LicenseInfo
    {
        public int PhysicalCores { get; private set; }
        public int LogicalCores { get; private set; }
        public int Licenses { get; private set; }
        public string Mac1 { get; private set; }
        public string Mac2 { get; private set; }
        public string Mac3 { get; private set; }
        public string Mac4 { get; private set; }
        public string Version { get; private set; }

        public static LicenseInfo GetLicenseInfo()
        {
            // The adapter list is read once, so all four slots come from one snapshot. Slots past
            // its count stay null: two adapters fill Mac1 and Mac2 and leave Mac3 and Mac4 null.
            // Each entry is cast to string.
            var macs = MachineFacts.AdapterAddresses;
            return new LicenseInfo
            {
                PhysicalCores = MachineFacts.NumPhysicalCores,
                LogicalCores = MachineFacts.NumLogicalCores,
                Licenses = MachineFacts.NumLicenses,
                Mac1 = macs.Count > 0 ? (string)macs[0] : null,
                Mac2 = macs.Count > 1 ? (string)macs[1] : null,
                Mac3 = macs.Count > 2 ? (string)macs[2] : null,
                Mac4 = macs.Count > 3 ? (string)macs[3] : null,
                Version = ProductVersion.GetVersion()
            };
        }
    }
}
