using System;
using System.IO;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tests.Management;
using Alachisoft.NCache.Tests.Security;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>Add-NodeSecurity, Add-CacheSecurity, Add-/Remove-NCacheUserOrGroup (users signed in at a throwaway slapd) and the web manager process against the fixture's node.</summary>
    public partial class PowerShellManagementTests
    {
        /// <summary>
        /// Distinguished name of the directory's user; UserOrGroup uses it as the default DN.
        /// </summary>
        private const string AliceDn = SlapdServer.UserDn;

        private string SecurityFile => Path.Combine(_fixture.Dir, "config", "security.ncconf");

        /// <summary>
        /// Built fresh on each read: the directory user's id and password as a PowerShell
        /// credential, used wherever a cmdlet must sign in as that administrator.
        /// </summary>
        private static PSCredential Alice => new PSCredential(SlapdServer.UserId, new NetworkCredential("", SlapdServer.Password).SecurePassword);

        /// <summary>
        /// Switch parameters such as AddUser or EnableSecurity are passed in with null values.
        /// </summary>
        private (string Output, string Errors) NodeSecurity(SlapdServer ldap, string adminPassword, params (string Name, object Value)[] switches)
        {
            // The collection initializer appends the fixed node and directory connection
            // parameters after the copied caller switches.
            var parameters = new System.Collections.Generic.List<(string, object)>(switches)
            {
                ("NodeName", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort), ("DomainController", "127.0.0.1"), ("DomainControllerPort", ldap.Port),
                ("AdminUserID", SlapdServer.UserId), ("AdminPassword", adminPassword)
            };
            return Run("Add-NodeSecurity", parameters.ToArray());
        }

        /// <summary>At the cache's access level; Add- takes the distinguished name too.</summary>
        private (string Output, string Errors) UserOrGroup(string command, string name, string dn = AliceDn)
        {
            (string, object)[] parameters = { ("UserOrGroupName", name), ("AccessLevel", "Cache"), ("CacheName", ManagementServiceFixture.CacheName),
                ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort), ("NodeAdminCredentials", Alice) };
            // Remove- cmdlets take no DN, so UserOrGroupDN is spread onto the array only for Add-
            // commands; otherwise the dn argument is ignored.
            return command.StartsWith("Add-") ? Run(command, [.. parameters, ("UserOrGroupDN", dn)]) : Run(command, parameters);
        }

        private void EnableNodeSecurityForAlice(SlapdServer ldap)
        {
            // Same security.ncconf that the Security tests write: security on, LDAP at this
            // directory's port, and the directory user as the sole administrator.
            File.WriteAllText(SecurityFile, "<configuration><cache-security enabled=\"True\"><ldap host=\"127.0.0.1\" port=\"" + ldap.Port + "\"/>" +
                "<administrators><admin id=\"" + SlapdServer.UserId + "\" dn=\"" + AliceDn + "\"/></administrators></cache-security></configuration>");
        }

        private static void RemoveCacheSecurity()
        {
            CacheServerConfig config = CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName);
            // Setting Security to null and saving puts the cache back to having no security
            // settings, which UserTheDirectoryDoesNotHaveIsNotAdded asserts.
            config.CacheSettings.Security = null;
            CacheConfigManager.SaveConfiguration(config, true);
        }

        [SlapdFact]
        public void NodeSecurityIsEnabledForAnAddedAdministratorWhoseWrongPasswordIsThenRefused()
        {
            using (var ldap = new SlapdServer())
            {
                try
                {
                    // The user is added while node security is still off, and the test expects
                    // this to pass with the arbitrary admin password "any".
                    var (added, addErrors) = NodeSecurity(ldap, "any", ("AddUser", null), ("NewUser", SlapdServer.UserId), ("NewUserDN", AliceDn), ("NewUserPassword", SlapdServer.Password));
                    // Enabling signs in with the real password of the administrator just added.
                    var (enabled, enableErrors) = NodeSecurity(ldap, SlapdServer.Password, ("EnableSecurity", null));
                    // The wrong password must be refused, so this disable attempt leaves security
                    // on, as the asserts below check.
                    var (_, refused) = NodeSecurity(ldap, "wrong", ("DisableSecurity", null));

                    Assert.Equal("", addErrors + enableErrors);
                    Assert.Contains("User added successfully", added);
                    Assert.Contains("Node security successfully enabled", enabled);
                    Assert.Contains("You do not have sufficient permissions", refused);
                    Assert.True(_fixture.Server.GetSecurityMap().Enabled);
                    // Authorize takes the encrypted id and password; a wrong password must not
                    // authorize even though the user exists.
                    Assert.False(_fixture.Server.Authorize(Alachisoft.NCache.Common.EncryptionUtil.Encrypt(SlapdServer.UserId), Alachisoft.NCache.Common.EncryptionUtil.Encrypt("wrong")));
                }
                finally
                {
                    File.Delete(SecurityFile);
                }
            }
        }

        [SlapdFact]
        public void NodeSecurityIsEnforcedFromTheCallAfterItIsEnabledAndLiftedFromTheCallAfterItIsDisabled()
        {
            (string, object)[] list = { ("Server", "127.0.0.1"), ("CacheName", ManagementServiceFixture.CacheName) };
            using (var ldap = new SlapdServer())
            {
                try
                {
                    // Baseline before security is enabled: an anonymous call must not be refused.
                    var (_, openErrors) = Run("Get-CacheLogsList", list);
                    NodeSecurity(ldap, "any", ("AddUser", null), ("NewUser", SlapdServer.UserId), ("NewUserDN", AliceDn), ("NewUserPassword", SlapdServer.Password));
                    NodeSecurity(ldap, SlapdServer.Password, ("EnableSecurity", null));
                    // After enabling, the same anonymous call must be refused, while the call with
                    // the credential appended must pass.
                    var (_, refused) = Run("Get-CacheLogsList", list);
                    var (_, signedInErrors) = Run("Get-CacheLogsList", [.. list, ("Credentials", Alice)]);
                    // After disabling, the anonymous call goes through again, so the change takes
                    // effect from the very next call.
                    NodeSecurity(ldap, SlapdServer.Password, ("DisableSecurity", null));
                    var (_, liftedErrors) = Run("Get-CacheLogsList", list);

                    // These checks match "You do not have permissions", a different text from the
                    // "sufficient permissions" message of the administrator cmdlets.
                    Assert.DoesNotContain("You do not have permissions", openErrors);
                    Assert.Contains("You do not have permissions", refused);
                    Assert.DoesNotContain("You do not have permissions", signedInErrors);
                    Assert.DoesNotContain("You do not have permissions", liftedErrors);
                }
                finally
                {
                    File.Delete(SecurityFile);
                }
            }
        }

        [SlapdFact]
        public void CacheSecurityIsEnabledForAUserAddedToTheCache()
        {
            using (var ldap = new SlapdServer())
            {
                try
                {
                    (string, object)[] common = { ("Name", ManagementServiceFixture.CacheName), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort),
                        ("DomainController", "127.0.0.1"), ("DomainControllerPort", ldap.Port), ("Credentials", Alice) };
                    // Both runs share the connection and credential parameters; the first adds the
                    // user to the cache's security, and the second turns it on.
                    var (added, addErrors) = Run("Add-CacheSecurity", [.. common, ("AddUser", null), ("NewUser", SlapdServer.UserId), ("NewUserDN", AliceDn), ("NewUserPassword", SlapdServer.Password)]);
                    var (enabled, enableErrors) = Run("Add-CacheSecurity", [.. common, ("EnableSecurity", null)]);
                    // Read back from the saved configuration rather than from cmdlet output.
                    var security = CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Security;

                    Assert.Equal("", addErrors + enableErrors);
                    Assert.Contains("User added successfully", added);
                    Assert.Contains("Cache security successfully enabled", enabled);
                    Assert.True(security.Enabled);
                    // The stored domain controller port must be the one passed in, that is, this
                    // directory's port.
                    Assert.Equal(ldap.Port, security.DomainController.Port);
                    // Assert.Single fails unless exactly one user was saved, and it returns that
                    // user for the id check.
                    Assert.Equal(SlapdServer.UserId, Assert.Single(security.Users).Id);
                }
                finally
                {
                    RemoveCacheSecurity();
                }
            }
        }

        [SlapdFact]
        public void UserIsAddedToAndRemovedFromTheCachesUsers()
        {
            using (var ldap = new SlapdServer())
            {
                // Written before try; finally deletes it, along with the cache security that the
                // add creates.
                EnableNodeSecurityForAlice(ldap);
                try
                {
                    var (added, addErrors) = UserOrGroup("Add-NCacheUserOrGroup", SlapdServer.UserId);
                    // Captured between the add and the remove, because the remove empties the
                    // list.
                    var users = CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Security.Users;
                    var (removed, removeErrors) = UserOrGroup("Remove-NCacheUserOrGroup", SlapdServer.UserId);

                    Assert.Equal("", addErrors + removeErrors);
                    Assert.Contains("User added successfully", added);
                    Assert.Equal(AliceDn, Assert.Single(users).DN);
                    Assert.Contains("has been removed successfully", removed);
                    // Removing the last user leaves Users null rather than an empty list, while
                    // Security itself stays, hence RemoveCacheSecurity in finally.
                    Assert.Null(CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Security.Users);
                }
                finally
                {
                    File.Delete(SecurityFile);
                    RemoveCacheSecurity();
                }
            }
        }

        [SlapdFact]
        public void UserIsAddedToAndRemovedFromEachListedCachesUsers()
        {
            // Registers a second cache by splicing its cache-config in front of the config file's
            // closing configuration tag.
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile).Replace("</configuration>",
                "<cache-config cache-name=\"usercache2\"><cache-settings inproc=\"False\"><storage type=\"heap\" cache-size=\"64\"/>" +
                "<cache-topology topology=\"local-cache\"/></cache-settings></cache-config></configuration>"));
            // CacheName takes both names, comma-separated, and both caches are expected to be
            // updated.
            string caches = ManagementServiceFixture.CacheName + ",usercache2";
            using (var ldap = new SlapdServer())
            {
                EnableNodeSecurityForAlice(ldap);
                try
                {
                    (string, object)[] parameters = { ("UserOrGroupName", SlapdServer.UserId), ("AccessLevel", "Cache"), ("CacheName", caches),
                        ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort), ("NodeAdminCredentials", Alice) };
                    var (_, addErrors) = Run("Add-NCacheUserOrGroup", [.. parameters, ("UserOrGroupDN", AliceDn)]);
                    var (_, removeErrors) = Run("Remove-NCacheUserOrGroup", parameters);

                    Assert.Equal("", addErrors + removeErrors);
                    Assert.Null(CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Security.Users);
                    Assert.Null(CacheConfigManager.GetConfiguredCache("usercache2").CacheSettings.Security.Users);
                    // The comma-joined string must not have been saved as a cache name of its own;
                    // finally removes it anyway.
                    Assert.Null(CacheConfigManager.GetConfiguredCache(caches));
                }
                finally
                {
                    File.Delete(SecurityFile);
                    RemoveCacheSecurity();
                    CacheConfigManager.RemoveConfiguration("usercache2");
                    CacheConfigManager.RemoveConfiguration(caches);
                }
            }
        }

        [SlapdFact]
        public void UserTheDirectoryDoesNotHaveIsNotAdded()
        {
            using (var ldap = new SlapdServer())
            {
                EnableNodeSecurityForAlice(ldap);
                try
                {
                    // uid=bob is not a user the directory holds, so the add is refused with a
                    // lookup error.
                    var (_, errors) = UserOrGroup("Add-NCacheUserOrGroup", "uid=bob");

                    Assert.Contains("'uid=bob' was not found in the directory", errors);
                    // A refused add writes no security settings to the cache at all.
                    Assert.Null(CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Security);
                }
                finally
                {
                    File.Delete(SecurityFile);
                }
            }
        }

        [Fact]
        public void UserWithAMalformedDistinguishedNameIsRefused()
        {
            // No directory server runs in this test, so the refusal rests on the DN's format
            // alone.
            var (_, errors) = UserOrGroup("Add-NCacheUserOrGroup", "bob", "bob at example");

            Assert.Contains("is not in a valid format", errors);
        }

        [Fact]
        public void WebManagerProcessIsStartedAndStopped()
        {
            // The node's web manager is the one built beside these tests; it serves on a free port.
            string folder = Path.Combine(_fixture.Dir, "bin", "webmanager");
            // The link gives the node a bin/webmanager folder that points at the web manager
            // assembly's folder, without copying it.
            Directory.CreateSymbolicLink(folder, Path.GetDirectoryName(typeof(Alachisoft.NCache.WebManager.Exceptions.CacheNotFoundException).Assembly.Location));
            // Created up front so the web manager has a log folder under the fixture's directory.
            Directory.CreateDirectory(Path.Combine(_fixture.Dir, "log-files", "WebManager"));
            int port = ManagementServiceFixture.FreePort();
            // ASPNETCORE_URLS is the ASP.NET Core setting for listening addresses; it is set in
            // this process's environment and cleared in finally so later tests don't inherit it.
            Environment.SetEnvironmentVariable("ASPNETCORE_URLS", "http://127.0.0.1:" + port);
            (string, object)[] node = { ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort) };
            try
            {
                var (started, startErrors) = Run("Start-NCacheWebManagementProcess", node);
                // Polls up to 120 times, sleeping 500 ms after each failed connection, so it waits
                // about 60 seconds at most; any HTTP response, whatever its status, counts as
                // answered.
                bool answered = false;
                using (HttpClient http = new HttpClient())
                    for (int i = 0; i < 120 && !answered; i++)
                    {
                        // .Result wraps a connection failure in AggregateException; any other
                        // exception type isn't caught and fails the test.
                        try { answered = http.GetAsync("http://127.0.0.1:" + port + "/").Result != null; }
                        catch (AggregateException) { Thread.Sleep(500); }
                    }
                var (stopped, stopErrors) = Run("Stop-NCacheWebManagementProcess", node);
                // A second stop must report that the process is already stopped, and it reports
                // this on the error stream.
                var (_, again) = Run("Stop-NCacheWebManagementProcess", node);

                Assert.Equal("", startErrors + stopErrors);
                Assert.Contains("has been started successfully", started);
                Assert.True(answered);
                Assert.Contains("has been stopped successfully", stopped);
                Assert.Contains("is already stopped", again);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_URLS", null);
                // Stops the process directly in case a cmdlet failed before stopping it.
                _fixture.Server.StopNCacheWebManagementProcess(null, null);
                // Removes the symbolic link created above; this Delete is non-recursive.
                Directory.Delete(folder);
            }
        }
    }
}
