/*
 * Resolved Entra ID sign-in settings produced by GetSettingsAsync and passed back into every
 * sign-in call.
 */
using Alachisoft.NCache.WebManager.Cloud.Identity;

namespace Alachisoft.NCache.WebManager.Cloud.Azure.Identity
{
    public class EntraIdSettings : ICloudAuthSettings
    {
        public string Instance { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string AuthorizationScope { get; set; }
        public string Scopes { get; set; }

        /// <summary>
        /// Trims trailing slashes from Instance before adding the tenant, so Instance "X/" with
        /// tenant "T" gives "X/T".
        /// </summary>
        public string Authority
        {
            get { return Instance?.TrimEnd('/') + "/" + TenantId; }
        }
    }
}
