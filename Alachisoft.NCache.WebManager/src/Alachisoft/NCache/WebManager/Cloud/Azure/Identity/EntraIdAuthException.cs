/*
 * Exception raised when Entra ID sign-in or id token validation fails.
 */
using Alachisoft.NCache.WebManager.Cloud.Identity;

namespace Alachisoft.NCache.WebManager.Cloud.Azure.Identity
{
    public class EntraIdAuthException : CloudAuthException
    {
        public EntraIdAuthException(string message) : base(message)
        {
        }
    }
}
