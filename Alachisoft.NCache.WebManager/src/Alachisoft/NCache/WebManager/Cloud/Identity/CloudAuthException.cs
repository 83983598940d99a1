using System;

namespace Alachisoft.NCache.WebManager.Cloud.Identity
{
    /// <summary>
    /// Raised by <see cref="ICloudAuthService"/> implementations when token validation or a provider request fails.
    /// </summary>
    public class CloudAuthException : Exception
    {
        /// <summary>
        /// Only message text is carried. Its Message is logged but not shown to the user.
        /// </summary>
        public CloudAuthException(string message) : base(message)
        {
        }
    }
}
