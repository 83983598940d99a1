using System.Reflection;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>The product's version: the version of this assembly.</summary>
    public static class Version
    {
        /// <summary>Major, minor and build digits run together (5.3.1 gives "531"), as evaluation keys carry it.</summary>
        public static string GetFormattedVersion()
        {
            System.Version version = typeof(Version).Assembly.GetName().Version;
            return string.Concat(version.Major, version.Minor, version.Build < 0 ? 0 : version.Build);
        }

        /// <summary>Major, minor and build digits with dots (5.3.1).</summary>
        public static string GetVersion()
        {
            System.Version version = typeof(Version).Assembly.GetName().Version;
            return string.Join(".", version.Major, version.Minor, version.Build < 0 ? 0 : version.Build);
        }
    }
}
