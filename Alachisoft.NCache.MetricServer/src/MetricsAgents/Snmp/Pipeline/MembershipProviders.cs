using System.Linq;
using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Accepts requests of one community-based version: reads with the get community, SET with the
    /// set community (never, when that is null).
    /// </summary>
    public abstract class CommunityMembershipProvider : IMembershipProvider
    {
        private readonly VersionCode _version;
        private readonly OctetString _get;
        private readonly OctetString _set;

        protected CommunityMembershipProvider(VersionCode version, OctetString getCommunity, OctetString setCommunity)
        {
            _version = version;
            _get = getCommunity;
            _set = setCommunity;
        }

        public bool AuthenticateRequest(ISnmpContext context)
        {
            if (context.Request.Version != _version)
                return false;
            OctetString expected = context.Request.Pdu.TypeCode == SnmpType.SetRequestPdu ? _set : _get;
            return expected != null && expected.Equals(context.Request.Community);
        }
    }

    public sealed class Version1MembershipProvider : CommunityMembershipProvider
    {
        public Version1MembershipProvider(OctetString getCommunity, OctetString setCommunity)
            : base(VersionCode.V1, getCommunity, setCommunity)
        {
        }
    }

    public sealed class Version2MembershipProvider : CommunityMembershipProvider
    {
        public Version2MembershipProvider(OctetString getCommunity, OctetString setCommunity)
            : base(VersionCode.V2, getCommunity, setCommunity)
        {
        }
    }

    /// <summary>
    /// Accepts v3 requests; none arrive, since the codec refuses v3 messages.
    /// </summary>
    public sealed class Version3MembershipProvider : IMembershipProvider
    {
        public bool AuthenticateRequest(ISnmpContext context)
        {
            return context.Request.Version == VersionCode.V3;
        }
    }

    /// <summary>
    /// Accepts a request that any of its providers accepts.
    /// </summary>
    public sealed class ComposedMembershipProvider : IMembershipProvider
    {
        private readonly IMembershipProvider[] _providers;

        public ComposedMembershipProvider(IMembershipProvider[] providers)
        {
            _providers = providers;
        }

        public bool AuthenticateRequest(ISnmpContext context)
        {
            return _providers.Any(p => p.AuthenticateRequest(context));
        }
    }
}
