/*
 * Declares a security provider, initialized from one parameter or from user, gMSA-user and group
 * tables, that authorizes a user name and password for a cache id and reports a failure reason.
 */
using System.Collections;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Security
{
    public interface ICacheSecurityProvider
    {
        bool SecurityEnable { get; }

        void Initialize(object initParam);

        void Initialize(IDictionary users, IDictionary gMSAUsers, IDictionary groups);

        void UnInitialize();

        bool Authorize(string userName, string password, string cacheId, out string failureReason);

        void SetDefaultUser(string userName, string password);

        void SetLogger(ILogger logger);
    }
}
