/*
 * Reduces a configured absolute HTTP or HTTPS URL to its authority part and appends path, so any
 * path or query in the configured URL is dropped. Blank, relative or other-scheme input gives
 * null.
 */
using System;

namespace Alachisoft.NCache.WebManager.Cloud.Identity
{
    public static class PublicOrigin
    {
        public static string Resolve(string configuredUrl, string path)
        {
            if (string.IsNullOrWhiteSpace(configuredUrl))
            {
                return null;
            }

            if (!Uri.TryCreate(configuredUrl.Trim(), UriKind.Absolute, out Uri uri))
            {
                return null;
            }

            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            {
                return null;
            }

            return uri.GetLeftPart(UriPartial.Authority) + path;
        }
    }
}
