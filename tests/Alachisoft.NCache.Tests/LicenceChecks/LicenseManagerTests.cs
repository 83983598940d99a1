/*
 * Runs the licence checks against a throw-away install folder. Each test calls Install, which
 * writes a registration record (optionally with an install code, an auth code and an evaluation
 * stub) and, for a server, a bin/service folder. Install then points NCACHE_INSTALL_DIR at the
 * folder and reloads the registry and the install-type provider. Dispose restores the previous
 * variable, clears the cached licence properties, reloads and deletes the folder. That state is
 * process-wide, so the class runs in a collection with parallelization disabled.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Xunit;

namespace Alachisoft.NCache.Tests.LicenceChecks
{
    /// <summary>The licence tests set the process-wide install folder (NCACHE_INSTALL_DIR), so they run alone.</summary>
    [CollectionDefinition("Licence install", DisableParallelization = true)]
    public class LicenceInstallCollection
    {
    }

    /// <summary>
    /// An install folder with no activation this build can read and no evaluation: the licence checks
    /// run as written against it.
    /// </summary>
    [Collection("Licence install")]
    public class LicenseManagerTests : IDisposable
    {
        /// <summary>
        /// Captured at construction, before any Install, so Dispose can put back whatever value the
        /// process had, including null.
        /// </summary>
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ncache-lic-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The order matters: the files and the environment variable must exist before
        /// RegUtil.LoadRegistry and ReloadProvider read them, or those would keep the state of an
        /// earlier test.
        /// </summary>
        private void Install(bool server, string installType = "Enterprise", string installCode = null, string authCode = null, bool stub = false)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "config"));
            // The bin/service folder is the only difference between a server and a client install
            // here; the client cases pass server: false to leave it out.
            if (server)
                Directory.CreateDirectory(Path.Combine(_dir, "bin", "service"));
            File.WriteAllText(Path.Combine(_dir, "config", "registration.xml"),
                "<?xml version=\"1.0\"?><LicenseProperties><UserInfo>" +
                (authCode == null ? "" : "<AuthCode>" + authCode + "</AuthCode>") +
                "</UserInfo><Product><ProductName>Cache Server</ProductName><Edition>Enterprise</Edition><Version>5.3.0</Version>" +
                "<VersionId>1</VersionId>" + (installCode == null ? "" : "<InstallCode>" + installCode + "</InstallCode>") +
                "<InstallType>" + installType + "</InstallType></Product></LicenseProperties>");
            // Written only when asked, so one row can pair a stub with an auth code and no install
            // code.
            if (stub)
                File.WriteAllBytes(Path.Combine(_dir, "config", "evaluation.stub"), new byte[8192]);
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _dir);
            RegUtil.LoadRegistry();
            InstallationTypeProvider.Provider.ReloadProvider();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            // Clearing the cached properties before the reload leaves no record from this folder
            // behind for the next test.
            RegUtil.LicenseProperties = null;
            InstallationTypeProvider.Provider.ReloadProvider();
            // A folder that can't be deleted is left behind instead of failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void UnactivatedServer_WithoutEvaluation_IsExpired()
        {
            Install(server: true);

            // Both overloads are checked, the one given null and the one without arguments, and
            // the message must read as an expired licence.
            Assert.Equal(LicenseManager.LicenseType.Expired, LicenseManager.LicenseMode(null));
            Assert.Equal(LicenseManager.LicenseType.Expired, LicenseManager.LicenseMode());
            Assert.EndsWith("license is expired.", LicenseManager.ExpirationMessage);
        }

        /// <summary>Stored codes, a stub and a plain "Developer" install type: none of them is readable as a licence.</summary>
        [Theory]
        [InlineData("Developer", null, null, false)]
        [InlineData("Enterprise", "p2exN9f2ceDwAaB0pyIjY+cHhkc=", null, false)]
        [InlineData("Enterprise", "p2exN9f2ceDwAaB0pyIjY+cHhkc=", "QUNUSVZBVElPTg==", false)]
        [InlineData("Enterprise", null, "QUNUSVZBVElPTg==", true)]
        public void RecordsTheCodecCannotRead_GiveNoActiveLicence(string installType, string installCode, string authCode, bool stub)
        {
            // In each row the record either has no codes or has ones the licence code can't read.
            // Each row therefore ends Expired and not developer, even with install type
            // "Developer".
            Install(server: true, installType, installCode, authCode, stub);

            Assert.False(InstallationTypeProvider.Provider.IsDeveloperInstallation);
            Assert.Equal(LicenseManager.LicenseType.Expired, LicenseManager.LicenseMode(null));
            Assert.Equal(ExpirationStatus.Expired, LicenseManager.GetExpirationInfo().ExpirationStatus);
        }

        [Fact]
        public void ClientInstallation_WithoutInstallCode_FailsTheVersionCheck()
        {
            Install(server: false);

            // The version check reads the server's install code; with none the code's error propagates.
            Assert.Throws<IndexOutOfRangeException>(() => LicenseManager.LicenseMode(null));
        }

        [Fact]
        public void ExpiredLicence_MonitorInvokesTheExpirationHandler()
        {
            Install(server: true);
            using var expired = new ManualResetEventSlim();
            LicenseManager.OnLicenseExpiration = () => expired.Set();

            // A monitor of its own, on a short interval; its ticks run the code's check as the
            // service's monitor does.
            object monitor = Activator.CreateInstance(typeof(LicenseMonitor), nonPublic: true);
            // The private timer is fetched by reflection so its interval can be cut to 100 ms. The
            // handler set on OnLicenseExpiration signals the event, and the test waits up to 10
            // seconds for it.
            var timer = (System.Timers.Timer)typeof(LicenseMonitor).GetField("_notificationTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
            try
            {
                timer.Interval = 100;
                Assert.True(expired.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Disposing the timer stops further ticks, which would otherwise keep calling the
                // shared handler after this test.
                timer.Dispose();
            }
            // An expiry tick also writes to events.log in the install folder's log-files, so the
            // message must be found there.
            Assert.Contains("has expired on this machine.", File.ReadAllText(Path.Combine(_dir, "log-files", "events.log")));
        }

        [Fact]
        public void Monitoring_RunsOnlyOnServerInstallations()
        {
            Install(server: false);
            // With no bin/service folder the install counts as a client, so
            // VerifyLicenseMonitoring returns false.
            Assert.False(LicenseMonitor.VerifyLicenseMonitoring());
        }
    }
}
