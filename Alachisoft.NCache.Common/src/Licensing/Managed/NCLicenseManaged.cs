using System.Linq;

namespace Alachisoft.NCache.Common.Licensing.Managed
{
    /// <summary>The machine facts a licence counts, read in managed code (see <see cref="MachineInfo"/>).</summary>
    public static class NCLicenseManaged
    {
        public static int LogicalCores => MachineInfo.LogicalCores;
        public static int PhysicalCores => MachineInfo.PhysicalCores;
        public static int Licenses => MachineInfo.Licenses;
        public static string[] MacAddresses => MachineInfo.MacAddresses.ToArray();
    }
}
