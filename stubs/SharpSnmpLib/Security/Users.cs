// Stand-in for Lextm.SharpSnmpLib (not served): the v3 user registry an agent is given. Users map to
// a privacy provider; the only provider here is the one with neither authentication nor privacy.
// The stand-in's codec refuses v3 messages, so the registry is only kept.
using System.Collections.Generic;

namespace Lextm.SharpSnmpLib.Security
{
    public interface IPrivacyProvider
    {
    }

    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        /// <summary>No authentication and no privacy.</summary>
        public static readonly IPrivacyProvider DefaultPair = new DefaultPrivacyProvider();

        private DefaultPrivacyProvider()
        {
        }
    }

    public sealed class UserRegistry
    {
        private readonly Dictionary<OctetString, IPrivacyProvider> _users = new Dictionary<OctetString, IPrivacyProvider>();

        public void Add(OctetString userName, IPrivacyProvider provider)
        {
            _users[userName] = provider;
        }
    }
}
