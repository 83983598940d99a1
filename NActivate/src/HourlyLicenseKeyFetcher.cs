namespace Alachisoft.NCache.Activate
{
    /// <summary>Licence keys of hourly (pay-as-you-go) installations, which carry no key of their own.</summary>
    static class HourlyLicenseKeyFetcher
    {
        /// <summary>True when the key stands for no key: empty, or only zeros and dashes.</summary>
        internal static bool isLicenseKeyNull(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return true;
            foreach (char c in licenseKey)
            {
                if (c != '0' && c != '-')
                    return false;
            }
            return true;
        }
    }
}
