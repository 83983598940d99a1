/*
 * Options bound from the "Cognito" configuration section, which supply the fallback values used
 * when EC2 instance tags are absent; CognitoTagKeys names the tag that each setting is read from.
 */
namespace Alachisoft.NCache.WebManager.Cloud.AWS.Identity
{
    public class CognitoOptions
    {
        public const string SectionName = "Cognito";

        public string Region { get; set; }
        public string UserPoolId { get; set; }
        public string Domain { get; set; }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }

        public string RequiredGroup { get; set; }

        /// <summary>
        /// Required: blank scopes disable Cognito sign-in.
        /// </summary>
        public string Scopes { get; set; }
        public string GroupsClaim { get; set; }

        /// <summary>
        /// CognitoAuthService treats negative values for these two as zero.
        /// </summary>
        public int MetadataLifetimeHours { get; set; }
        public int ClockSkewMinutes { get; set; }

        public string ImdsBaseUrl { get; set; }
        public int ImdsTimeoutSeconds { get; set; }

        public int TagCacheMinutes { get; set; }

        /// <summary>
        /// Defaults to an empty key set, so no value is read from tags unless tag keys are
        /// configured.
        /// </summary>
        public CognitoTagKeys TagKeys { get; set; } = new CognitoTagKeys();
    }

    public class CognitoTagKeys
    {
        public string Region { get; set; }
        public string UserPoolId { get; set; }
        public string Domain { get; set; }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string RequiredGroup { get; set; }
    }
}
