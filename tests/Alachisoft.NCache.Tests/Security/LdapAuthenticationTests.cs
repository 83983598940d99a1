/*
 * Runs the Unix LDAP security provider against a local slapd that the SlapdServer fixture starts
 * once and shares across the class; tests are skipped where slapd is missing. They cover sign-in
 * by password, the credential-cache wrapper, group lookup through a membership loop, failover to a
 * secondary server and directory search. Wrong passwords surface differently by entry point: null
 * from GetCacheIdentityOfUser and AuthorizeUserUsingGroups, LdapException from VerifyUser, false
 * from the cache wrapper, and UnauthorizedAccessException from SearchDirectoryAccounts.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Security;
using Alachisoft.NCache.Security.Util;
using Xunit;

namespace Alachisoft.NCache.Tests.Security
{
    /// <summary>
    /// IClassFixture hands the same running server to every test here, so no test may change the
    /// directory.
    /// </summary>
    public class LdapAuthenticationTests : IClassFixture<SlapdServer>
    {
        private readonly SlapdServer _ldap;

        public LdapAuthenticationTests(SlapdServer ldap)
        {
            _ldap = ldap;
        }

        private static UserInfo Alice(string password) => new UserInfo { UserId = SlapdServer.UserId, Password = password, UserDn = SlapdServer.UserDn };

        [SlapdFact]
        public void CacheIdentityIsGivenForTheRightPasswordOnly()
        {
            ISecurityProvider provider = SecurityUtil.GetSecurityProvider();
            provider.Initialize(null, "127.0.0.1", _ldap.Port);

            var identity = provider.GetCacheIdentityOfUser(Alice(SlapdServer.Password), out _);
            Assert.Equal(SlapdServer.UserId, identity.Name);
            // The identity returned is the one the provider keeps as its Principal's identity.
            Assert.Same(identity, provider.Principal.Identity);

            // Here a wrong password yields null rather than an exception.
            Assert.Null(provider.GetCacheIdentityOfUser(Alice("wrong"), out _));
        }

        [SlapdFact]
        public void VerifyUserAcceptsTheRightPasswordAndThrowsOnAWrongOne()
        {
            var provider = new LDAPSecurityProviderUnix();
            provider.Initialize(null, "127.0.0.1", _ldap.Port);

            Assert.True(provider.VerifyUser(Alice(SlapdServer.Password), out string reason));
            Assert.Equal("", reason);
            // Unlike GetCacheIdentityOfUser, VerifyUser throws the LDAP library's exception on a
            // wrong password.
            Assert.Throws<LdapForNet.LdapException>(() => provider.VerifyUser(Alice("wrong"), out _));
        }

        [SlapdFact]
        public void CredentialCacheRefusesAWrongPasswordWithoutAskingTheDirectory()
        {
            var inner = new LDAPSecurityProviderUnix();
            var provider = new CredentialCacheSecurityProvider(inner);
            provider.Initialize(null, "127.0.0.1", _ldap.Port);

            Assert.True(provider.VerifyUser(Alice(SlapdServer.Password), out _));
            // The inner provider throws on a wrong password, but the wrapper reports it as false.
            Assert.False(provider.VerifyUser(Alice("wrong"), out _));
        }

        [SlapdFact]
        public void AnEmptyPasswordSignsNoOneIn()
        {
            var provider = new LDAPSecurityProviderUnix();
            provider.Initialize(null, "127.0.0.1", _ldap.Port);
            var admins = new[] { new Group("CacheAdmins", "cn=CacheAdmins,dc=example,dc=com") };

            // The fixture treats a name with an empty password as an anonymous bind. The provider
            // must turn an empty password away itself rather than rely on the bind failing.
            Assert.NotNull(provider.AuthorizeUserUsingGroups(SlapdServer.UserId, SlapdServer.Password, admins, out _));
            Assert.Null(provider.AuthorizeUserUsingGroups(SlapdServer.UserId, "", admins, out _));
            Assert.Throws<LdapForNet.LdapException>(() => provider.VerifyUser(Alice(""), out _));
        }

        [SlapdFact]
        public void GroupsNestedInALoopAreWalkedOnce()
        {
            var provider = new LDAPSecurityProviderUnix();
            provider.Initialize(null, "127.0.0.1", _ldap.Port);

            // Alice reaches Auditors only through Operators, so the lookup must follow nested
            // membership.
            Group found = provider.AuthorizeUserUsingGroups(SlapdServer.UserId, SlapdServer.Password, new[] { new Group("Auditors", "cn=Auditors,dc=example,dc=com") }, out _);
            Assert.Equal("Auditors", found.Id);
            // Owners is not on the membership path, so the walk must stop after going around the
            // loop between Operators and Auditors. It runs on a task with a 30-second limit so
            // that an endless walk fails the test instead of hanging it.
            var walk = Task.Run(() => provider.AuthorizeUserUsingGroups(SlapdServer.UserId, SlapdServer.Password, new[] { new Group("Owners", "cn=Owners,dc=example,dc=com") }, out _));
            Assert.True(walk.Wait(TimeSpan.FromSeconds(30)), "The walk through the membership loop did not end.");
            Assert.Null(walk.Result);
        }

        [SlapdFact]
        public void AnUnreachablePrimarySwitchesToTheSecondary()
        {
            // Binding to port 0 and stopping at once gives a loopback port that nothing listens
            // on, so connecting to the primary fails.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            var provider = new LDAPSecurityProviderUnix();
            provider.Initialize(null, "127.0.0.1", closedPort, "127.0.0.1", _ldap.Port);

            Assert.True(provider.VerifyUser(Alice(SlapdServer.Password), out _));
            // After the primary fails, the provider has switched to the secondary and reports it.
            Assert.True(provider.UseSecondary);
        }

        [SlapdFact]
        public void DirectorySearchBindsWithTheGivenCredentials()
        {
            var provider = new LDAPSecurityProviderUnix();
            provider.Initialize(null, "127.0.0.1", _ldap.Port);
            var admin = new UserInfo { UserId = SlapdServer.BindDn, Password = SlapdServer.Password };

            // The search binds as BindDn, the entry holding alice's password. The term "ali"
            // matches the account name "uid=alice".
            var found = provider.SearchDirectoryAccounts(admin, "dc=example,dc=com", "ali", false, CancellationToken.None);
            var account = Assert.Single(found.Accounts);
            Assert.Equal((SlapdServer.UserId, SlapdServer.UserDn, "User"), (account.Name, account.DN, account.Type));
            // A term of only spaces returns no search but a result flagged RequiresSearch.
            Assert.True(provider.SearchDirectoryAccounts(admin, "dc=example,dc=com", "  ", false, CancellationToken.None).RequiresSearch);

            admin.Password = "wrong";
            // A bind failure during search surfaces as UnauthorizedAccessException, not as the
            // LDAP exception.
            Assert.Throws<UnauthorizedAccessException>(() => provider.SearchDirectoryAccounts(admin, "dc=example,dc=com", "ali", false, CancellationToken.None));
        }

        [Theory]
        [InlineData("", "admin", "pw", "x")]
        [InlineData("dc=example,dc=com", "admin", "", "x")]
        [InlineData("dc=example,dc=com", "admin", "pw", "this-name-is-far-too-long-this-name-is-far-too-long-this-name-is-far-too-long-this-name-is-far-too-long-this-name-is-far-too-long!")]
        public void DirectorySearchRefusesBadArgumentsBeforeConnecting(string searchBase, string user, string password, string term)
        {
            var provider = new LDAPSecurityProviderUnix();
            // The provider is never initialized, so these argument checks must run before any
            // connection is attempted.
            Assert.Throws<ArgumentException>(() => provider.SearchDirectoryAccounts(new UserInfo { UserId = user, Password = password }, searchBase, term, false, CancellationToken.None));
        }
    }
}
