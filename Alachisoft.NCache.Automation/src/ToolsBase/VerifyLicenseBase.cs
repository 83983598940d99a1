/*
 * Writes a node's licence summary to OutputProvider: its edition, the installation kind with the
 * type recorded in the licence, and the licence type, plus the version and duration when verbose
 * output is asked for.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management.Management;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>Shows a node's licence: its registration and what the node's licence check made of it.</summary>
    public class VerifyLicenseBase : CommonParametersBase
    {
        /// <param name="verbose">Also shows the installed version and the licence duration.</param>
        public void DisplayEditionInformation(LicenseManager.LicenseType licenseType, ServerLicenseInfo licenseInfo, string server, bool verbose, InstallationTypeProvider provider)
        {
            // The developer check comes first, then the client check. Any other installation is
            // reported as Cache Server.
            string installation = provider.IsDeveloperInstallation ? "Developer" : provider.IsClientInstallation ? "Remote Client" : "Cache Server";
            OutputProvider.WriteLine("Licence information of server '{0}':", server);
            OutputProvider.WriteLine("  Edition:       {0}", licenseInfo.EditionID);
            OutputProvider.WriteLine("  Installation:  {0} ({1})", installation, licenseInfo.InstallationType);
            OutputProvider.WriteLine("  Licence:       {0}", licenseType);
            if (verbose)
            {
                OutputProvider.WriteLine("  Version:       {0}", licenseInfo.InstallationVersion);
                OutputProvider.WriteLine("  Duration:      {0}", licenseInfo.LicenseDuration);
            }
        }
    }
}
