using System.IO;
using System.Management.Automation;
using System.Net;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Tests.Security;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>Disable-NCacheSecurity (whose administrator signs in at a throwaway slapd) and New-NCacheTlsCertificate against the fixture's node.</summary>
    public partial class PowerShellManagementTests
    {
        /// <summary>
        /// Passes the directory's user id with the given password as the machine administrator
        /// credential. NetworkCredential is used only to turn the plain string into a SecureString.
        /// </summary>
        private (string Output, string Errors) DisableSecurity(string password)
        {
            return Run("Disable-NCacheSecurity", ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort),
                ("MachineAdminCredential", new PSCredential(SlapdServer.UserId, new NetworkCredential("", password).SecurePassword)));
        }

        [SlapdFact]
        public void SecurityIsNotDisabledForAUserTheNodeDoesNotSignIn()
        {
            string security = Path.Combine(_fixture.Dir, "config", "security.ncconf");
            using (var ldap = new SlapdServer())
            {
                // Turns node security on with an LDAP source at this test's directory port and a
                // single administrator whose id and DN are the directory user's.
                File.WriteAllText(security, "<configuration><cache-security enabled=\"True\"><ldap host=\"127.0.0.1\" port=\"" + ldap.Port + "\"/>" +
                    "<administrators><admin id=\"" + SlapdServer.UserId + "\" dn=\"" + SlapdServer.UserDn + "\"/></administrators></cache-security></configuration>");
                try
                {
                    var (_, refused) = DisableSecurity("wrong");

                    Assert.Contains("You do not have sufficient permissions", refused);
                    // A refused call must leave security on.
                    Assert.True(_fixture.Server.IsSecurityEnabled());
                }
                finally
                {
                    File.Delete(security);
                }
            }
        }

        [SlapdFact]
        public void SecurityIsDisabledByAnAdministratorTheNodeSignsIn()
        {
            string security = Path.Combine(_fixture.Dir, "config", "security.ncconf");
            using (var ldap = new SlapdServer())
            {
                File.WriteAllText(security, "<configuration><cache-security enabled=\"True\"><ldap host=\"127.0.0.1\" port=\"" + ldap.Port + "\"/>" +
                    "<administrators><admin id=\"" + SlapdServer.UserId + "\" dn=\"" + SlapdServer.UserDn + "\"/></administrators></cache-security></configuration>");
                try
                {
                    var (output, errors) = DisableSecurity(SlapdServer.Password);

                    Assert.Equal("", errors);
                    Assert.Contains("security successfully disabled", output);
                    Assert.False(_fixture.Server.GetSecurityMap().Enabled);
                }
                finally
                {
                    File.Delete(security);
                }
            }
        }

        [Fact]
        public void SecurityThatIsOffIsReportedAsAlreadyDisabled()
        {
            // No security.ncconf is written here, and the other tests delete theirs, so the node's
            // security is off and the password never matters.
            var (_, errors) = DisableSecurity("any");

            Assert.Contains("Security is already disabled on the specified server.", errors);
        }

        [Fact]
        public void ClientCertificateIsNotIssuedAgainstANodeThatIsNotRegistered()
        {
            string path = Path.Combine(_fixture.Dir, "client-cert.pem");

            var (_, errors) = Run("New-NCacheTlsCertificate", ("Server", "127.0.0.1"), ("Path", path));

            Assert.Contains("No registered email address was found on server '127.0.0.1'", errors);
            // The refusal must come before anything is written to the target path.
            Assert.False(File.Exists(path));
        }
    }
}
