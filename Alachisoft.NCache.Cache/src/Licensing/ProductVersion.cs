/*
 * Returns the product version string by delegating directly to Version.GetVersion, unchanged.
 */
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Licensing
{
    public class ProductVersion
    {
        public static string GetVersion()
        {
            return Version.GetVersion();
        }
    }
}
