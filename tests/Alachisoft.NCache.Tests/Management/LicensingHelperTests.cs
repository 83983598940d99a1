/*
 * Runs the licensing helper's activation and evaluation-registration calls inside a fresh server
 * install that holds a registration record, against the server from LicenseServerFixture. The
 * constructor points the services host and cloud host variables at that server before each test,
 * and Dispose clears them. This way the child activation process, which inherits them, reaches
 * that server. Activation is expected to report the server's refusal text. Evaluation registration
 * is expected to write the given install code to the registry record, and to report that the
 * record can't be read.
 */
using System;
using System.IO;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Tests.Licensing;
using LicenseServer;
using Xunit;

namespace Alachisoft.NCache.Tests.Management
{
    /// <summary>
    /// The licence calls run NActivate as a child process, which inherits this process's install
    /// folder and the services host pointing at the licensing stand-in.
    /// </summary>
    [Collection("Management install")]
    public class LicensingHelperTests : IClassFixture<LicenseServerFixture>, IDisposable
    {
        /// <summary>
        /// A 24-character key passed unchanged to both calls.
        /// </summary>
        private const string WellFormedKey = "ABCDEFGHIJKLMNOPQRSTUVWX";

        public LicensingHelperTests(LicenseServerFixture server)
        {
            Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", server.Url);
            Environment.SetEnvironmentVariable("NCACHE_CLOUD_HOST", server.Url);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
            Environment.SetEnvironmentVariable("NCACHE_CLOUD_HOST", null);
        }

        private const string Registration =
            "<?xml version=\"1.0\"?><LicenseProperties><UserInfo><Email>ops@example.com</Email></UserInfo>" +
            "<Product><ProductName>Cache Server</ProductName><Edition>Enterprise</Edition><Version>5.3.0</Version>" +
            "<VersionId>1</VersionId><InstallType>Enterprise</InstallType></Product></LicenseProperties>";

        [Fact]
        public void Activation_RunsNActivate_AndReportsTheRefusal()
        {
            using var install = new ManagementInstall(server: true, Registration);

            string message = LicensingHelper.ActivateNCache(WellFormedKey, null, false, false, "prod", -1, "Server");

            Assert.Contains("Key Activation Failed.", message);
            Assert.Contains(LicenseServerHost.ActivationRefused, message);
        }

        [Fact]
        public void EvaluationRegistration_StoresTheGivenInstallCode_BeforeRunningNActivate()
        {
            using var install = new ManagementInstall(server: true, Registration);

            string message = LicensingHelper.RegisterNCacheEvaluation(WellFormedKey, null, null, null, installCode: "given-code");

            // Reloads the registry record from the install folder, so the assertion sees what the
            // helper wrote rather than the copy loaded when the install was created.
            RegUtil.LoadRegistry();
            Assert.Equal("given-code", RegUtil.LicenseProperties.Product.InstallCode);
            Assert.Contains("The licence record cannot be read by this build.", message);
        }
    }
}
