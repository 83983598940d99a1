/*
 * Sign-in values resolved for one deployment, plus two derived URLs: Authority is the user pool's
 * issuer base and DomainBaseUrl is the hosted sign-in domain.
 */
using Alachisoft.NCache.WebManager.Cloud.Identity;
using System;

namespace Alachisoft.NCache.WebManager.Cloud.AWS.Identity
{
    public class CognitoSettings : ICloudAuthSettings
    {
        public string Region { get; set; }
        public string UserPoolId { get; set; }
        public string Domain { get; set; }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public string RedirectUri { get; set; }

        public string RequiredGroup { get; set; }

        public string Scopes { get; set; }

        public string Authority => $"https://cognito-idp.{Region}.amazonaws.com/{UserPoolId}";

        public string DomainBaseUrl
        {
            get
            {
                var domain = (Domain ?? "").Trim().TrimEnd('/');
                if (domain.Length == 0)
                    return "";
                if (domain.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    domain.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return domain;
                return domain.Contains(".") ? "https://" + domain : $"https://{domain}.auth.{Region}.amazoncognito.com";
            }
        }
    }
}
