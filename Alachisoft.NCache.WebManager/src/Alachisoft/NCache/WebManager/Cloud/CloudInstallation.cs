/*
 * Maps the NC_INSTALL_TYPE environment variable to a cloud provider and exposes yes/no checks
 * built on that mapping. Nothing is cached. Every property reads the variable again on each
 * access, so a change to the process environment shows up on the next read.
 */
using System;

namespace Alachisoft.NCache.WebManager.Cloud
{
    public static class CloudInstallation
    {
        public const string EnvironmentVariableName = "NC_INSTALL_TYPE";

        public const string AzureInstallType = "az";

        public const string AwsInstallType = "aw";

        public static string InstallType
        {
            get { return Environment.GetEnvironmentVariable(EnvironmentVariableName); }
        }

        public static CloudProvider Provider
        {
            get
            {
                string installType = InstallType;
                if (string.IsNullOrWhiteSpace(installType))
                {
                    return CloudProvider.None;
                }

                // Surrounding whitespace and letter case are ignored, so " AZ " yields Azure. An
                // unset, blank or unrecognised value yields None.
                installType = installType.Trim();
                if (string.Equals(installType, AzureInstallType, StringComparison.OrdinalIgnoreCase))
                {
                    return CloudProvider.Azure;
                }

                if (string.Equals(installType, AwsInstallType, StringComparison.OrdinalIgnoreCase))
                {
                    return CloudProvider.Aws;
                }

                return CloudProvider.None;
            }
        }

        public static bool IsCloud
        {
            get { return Provider != CloudProvider.None; }
        }

        public static bool IsAzure
        {
            get { return Provider == CloudProvider.Azure; }
        }

        public static bool IsAws
        {
            get { return Provider == CloudProvider.Aws; }
        }
    }
}
