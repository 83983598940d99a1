
/*
 * Settings bound from the "AzureAd" configuration section. EntraIdAuthService trims the strings
 * and treats blank ones as missing. TagKeys names VM tags whose values override the matching
 * tenant, client, secret, redirect and scope fields.
 */
namespace Alachisoft.NCache.WebManager.Cloud.Azure.Identity
{
    public class EntraIdOptions
    {
        public const string SectionName = "AzureAd";

        public string Instance { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string Scopes { get; set; }

        public string AuthorizationScope { get; set; }

        public string ArmBaseUrl { get; set; }
        public string OwnerRoleDefinitionId { get; set; }
        public string ContributorRoleDefinitionId { get; set; }

        /// <summary>
        /// Negative values for this and ClockSkewMinutes are clamped to zero by the service; zero
        /// here means metadata is refetched on every use.
        /// </summary>
        public int MetadataLifetimeHours { get; set; }

        public int ClockSkewMinutes { get; set; }

        public string ImdsBaseUrl { get; set; }
        public string ImdsApiVersion { get; set; }
        public int ImdsTimeoutSeconds { get; set; }
        public int TagCacheMinutes { get; set; }

        public EntraIdTagKeys TagKeys { get; set; } = new EntraIdTagKeys();
    }

    public class EntraIdTagKeys
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string AuthorizationScope { get; set; }
    }
}
