/*
 * Declares session operations: checking validity, reading session ids, storing and reading
 * environment values, and clearing the session.
 */
using Alachisoft.NCache.Playground.API.Models.Responses;

namespace Alachisoft.NCache.Playground.API.Interfaces
{
    public interface ISessionInterface
    {
        bool ValidSession();
        string GetSessionId();
        string GetPhpSessionId();
        /// <summary>
        /// All seven values are passed as strings, including the expiry time.
        /// </summary>
        void SetEnv(string userId, string userName, string userPass, string clusterIp, string clientIp, string expiryTime, string level);
        EnvironmentInfo GetEnv();
        string GetUserIdFromSession();
        string GetClientIpFromSession();
        void ClearSession();
    }
}
