/*
 * Holds a cloud user's key, name, email, company and environment name as plain settable properties
 * with no logic.
 */
namespace Alachisoft.NCache.Licensing.Request
{
    public class CloudUserInfo
    {
        public string Key { get; set; }
        public string FirstName { get; set; }

        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string EnvironmentName { get; set; }
    }
}
