/*
 * Environment details returned to the client: user, password, addresses, user id, expiry and
 * client IP, plus the inherited IsValid flag.
 */
namespace Alachisoft.NCache.Playground.API.Models.Responses
{
    public class EnvironmentInfo : ValidateDTO
    {
        public EnvironmentInfo()
        {
            
        }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string IpAddresses { get; set; }
        public string UserId { get; set; }
        public string ExpiryTime { get; set; }
        public string ClientIp { get; set; }
    }
}
