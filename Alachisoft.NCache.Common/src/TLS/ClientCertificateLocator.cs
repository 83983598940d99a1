/*
 * Finds where the NCache root certificates live on disk by probing candidate paths in a fixed
 * order. BaseDirectories yields the application base, assembly and current directories with
 * duplicates removed. Candidates expands each of these into three paths, then adds the SDK
 * package's cert folder from the NuGet cache. GetRootCertificatesLocation walks that lazy sequence
 * and stops at the first path that qualifies, so later candidates are never computed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alachisoft.NCache.Common.TLS
{
    /// <summary>
    /// Resolves the on-disk locations of the certificate material that NCache uses
    /// (e.g. the root CA certificate used as the TLS trust anchor).
    /// </summary>
    /// <remarks>
    /// Candidate locations are probed in this order:
    /// <list type="number">
    ///   <item>the application base directory, the assembly directory and the current directory,</item>
    ///   <item>the NuGet global package cache.</item>
    /// </list>
    /// </remarks>
    internal static class ClientCertificateLocator
    {
        private const string PackageId = "alachisoft.ncache.sdk";
        internal const string CertsFolderName = "cert";
        internal const string RootsFolderName = "root";
        internal const string RootFileName = "root.crt";

        /// <summary>
        /// Returns the first existing file, or non-empty directory, that holds the NCache trusted
        /// root certificates.
        /// </summary>
        public static string GetRootCertificatesLocation()
        {
            var checkedPaths = new List<string>();

            foreach (string candidate in Candidates())
            {
                checkedPaths.Add(candidate);

                // A candidate that is a file, such as root.crt, is accepted without checking its
                // contents.
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                // A directory counts only if it directly holds at least one file. An empty
                // cert/root folder is skipped, so the search falls through to cert and then
                // root.crt.
                if (Directory.Exists(candidate) && Directory.EnumerateFiles(candidate).Any())
                {
                    return candidate;
                }
            }

            throw new DirectoryNotFoundException("No NCache trust anchors were found.");
        }

        private static IEnumerable<string> Candidates()
        {
            foreach (string baseDirectory in BaseDirectories())
            {
                // For a base of /app, the order is /app/cert/root, /app/cert, /app/root.crt, so
                // the more specific folder wins.
                yield return Path.Combine(baseDirectory, CertsFolderName, RootsFolderName);
                yield return Path.Combine(baseDirectory, CertsFolderName);
                yield return Path.Combine(baseDirectory, RootFileName);
            }

            // The package cache candidate comes after all base directories and is skipped when it
            // cannot be resolved.
            string packageCache = TryGetPackageCacheDirectory();
            if (packageCache != null)
            {
                yield return packageCache;
            }
        }

        private static IEnumerable<string> BaseDirectories()
        {
            var seen = new List<string>();

            string[] baseDirectories =
            {
                AppContext.BaseDirectory,
                AssemblyDirectory(),
                Directory.GetCurrentDirectory()
            };

            foreach (string rawBase in baseDirectories)
            {
                // AssemblyDirectory returns null when the location is empty or cannot be read, so
                // such entries are dropped here.
                if (string.IsNullOrWhiteSpace(rawBase))
                {
                    continue;
                }

                // Full paths are compared ignoring case, so a folder reached by different
                // spellings is probed only once, at its first position.
                string normalized = Path.GetFullPath(rawBase);
                if (!seen.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    seen.Add(normalized);
                    yield return normalized;
                }
            }
        }

        private static string AssemblyDirectory()
        {
            try
            {
                string location = typeof(ClientCertificateLocator).Assembly.Location;
                return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Locates <c>cert</c> inside the newest installed copy of the SDK package in the
        /// NuGet global (or user-overridden) package cache.
        /// </summary>
        private static string TryGetPackageCacheDirectory()
        {
            try
            {
                // NUGET_PACKAGES overrides the default cache root, which is the .nuget/packages
                // folder under the user profile.
                string cacheRoot = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
                if (string.IsNullOrWhiteSpace(cacheRoot))
                {
                    string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (string.IsNullOrWhiteSpace(userProfile))
                    {
                        return null;
                    }

                    cacheRoot = Path.Combine(userProfile, ".nuget", "packages");
                }

                cacheRoot = Path.Combine(cacheRoot, PackageId);
                if (!Directory.Exists(cacheRoot))
                {
                    return null;
                }

                // Version subfolders are sorted newest first, and names that Version.TryParse
                // rejects, such as 5.3.0-preview, rank as 0.0. For 5.3.0, 5.3.2 and beta, this
                // picks 5.3.2.
                string version = Directory.GetDirectories(cacheRoot)
                    .Select(Path.GetFileName)
                    .OrderByDescending(v => Version.TryParse(v, out Version parsed) ? parsed : new Version(0, 0))
                    .FirstOrDefault();

                if (string.IsNullOrEmpty(version))
                {
                    return null;
                }

                // The cert folder is not checked for existence here; GetRootCertificatesLocation
                // does that.
                return Path.Combine(cacheRoot, version, CertsFolderName);
            }
            catch (Exception)
            {
                // A failure while reading the cache leaves no package candidate instead of
                // aborting the search.
                return null;
            }
        }
    }
}
