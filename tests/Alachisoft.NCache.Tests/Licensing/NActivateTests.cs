/*
 * Runs the activation tool as its own process against the local licensing service that
 * LicenseServerFixture hosts, and calls the licensing controller and the evaluation stub
 * in-process against the same service. Each case gets a fresh install folder from NewInstallDir
 * and checks the tool's combined stdout and stderr. Bad arguments and a missing product stop
 * before any request, manual and log-only modes print or write their data without sending it, and
 * activation, deactivation and evaluation end in refusal texts. IClassFixture shares one service
 * across the whole class.
 */
using System.IO;
using Alachisoft.NCache.Activate;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Licensing.RegistryUtil;
using LicenseServer;
using Xunit;

namespace Alachisoft.NCache.Tests.Licensing
{
    public class NActivateTests : IClassFixture<LicenseServerFixture>
    {
        /// <summary>
        /// Twenty-four letters, A to X: this length passes the tool's key check, while the cases
        /// below show that a shorter key and one with an extra letter are rejected.
        /// </summary>
        private const string WellFormedKey = "ABCDEFGHIJKLMNOPQRSTUVWX";
        private readonly LicenseServerFixture _server;

        public NActivateTests(LicenseServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void Activation_WithWellFormedKey_IsRefused()
        {
            // The key passes the local checks, so the tool sends the request, and the service's
            // refusal text follows the failure line in the output.
            var (_, output) = _server.RunNActivate(LicenseServerFixture.NewInstallDir(), "/k", WellFormedKey, "/v", "prod");

            Assert.Contains("Attempting key activation", output);
            Assert.Contains("Key Activation Failed.", output);
            Assert.Contains(LicenseServerHost.ActivationRefused, output);
        }

        /// <summary>
        /// Each row gives the expected error and then the arguments. A key of the wrong length, a
        /// missing key or environment, a name with a space, and a non-numeric /n value must each be
        /// reported while "Attempting key activation" never appears.
        /// </summary>
        [Theory]
        [InlineData("A valid Enterprise key is required.", "/k", "SHORTKEY", "/v", "prod")]
        [InlineData("A valid Enterprise key is required.", "/k", WellFormedKey + "Z", "/v", "prod")]
        [InlineData("Key must be specified", "/v", "prod")]
        [InlineData("Environment Name must be specified.", "/k", WellFormedKey)]
        [InlineData("Environment name is invalid.", "/k", WellFormedKey, "/v", "prod env")]
        [InlineData("Client Cpus must be a valid integer.", "/k", WellFormedKey, "/v", "prod", "/n", "many")]
        public void Activation_WithBadArguments_IsRefusedBeforeAnyRequest(string message, params string[] args)
        {
            var (_, output) = _server.RunNActivate(LicenseServerFixture.NewInstallDir(), args);

            Assert.Contains(message, output);
            Assert.DoesNotContain("Attempting key activation", output);
        }

        [Fact]
        public void Activation_WithoutRegisteredProduct_StopsBeforeParsing()
        {
            // withProduct: false writes no registration record, so the tool fails while loading it
            // and parses nothing further.
            var (_, output) = _server.RunNActivate(LicenseServerFixture.NewInstallDir(withProduct: false), "/k", WellFormedKey, "/v", "prod");

            Assert.Contains("Licensing:ActData.LoadRegistry: Product not found", output);
            Assert.DoesNotContain("Attempting key activation", output);
        }

        [Fact]
        public void ManualActivation_PrintsOfflineRequestUrl()
        {
            // /m prints a request URL built on NCACHE_SERVICES_HOST, which the fixture sets to
            // this service's address, instead of sending a request.
            var (_, output) = _server.RunNActivate(LicenseServerFixture.NewInstallDir(), "/k", WellFormedKey, "/v", "prod", "/m");

            Assert.Contains("Activation Request Code URL", output);
            Assert.Contains(_server.Url + "/server/offline/activate/api/", output);
            Assert.DoesNotContain("Attempting key activation", output);
        }

        [Fact]
        public void LogOnlyActivation_WritesActivationDataBeforeEncoding()
        {
            string installDir = LicenseServerFixture.NewInstallDir();

            // /log writes the activation data as XML to ActData.txt in the install folder. The
            // ampersand in the first name appears escaped as &amp;, and leaving out /n leaves
            // ClientCpus at -1.
            var (_, output) = _server.RunNActivate(installDir, "/k", WellFormedKey, "/v", "prod", "/log", "/f", "Ann & Bo");

            string log = File.ReadAllText(Path.Combine(installDir, "ActData.txt"));
            Assert.Contains("<LicenseKey>" + WellFormedKey + "</LicenseKey>", log);
            Assert.Contains("<FirstName>Ann &amp; Bo</FirstName>", log);
            Assert.Contains("<DeploymentInfo><Name>prod</Name><ClientCpus>-1</ClientCpus></DeploymentInfo>", log);
            Assert.Contains("Activation data is successfully logged.", output);
            Assert.DoesNotContain("Attempting key activation", output);
        }

        [Theory]
        [InlineData(null, "")]
        [InlineData("STOREDCODE", "The licence record cannot be read by this build.")]
        public void Deactivation_IsRefused(string storedAuthCode, string message)
        {
            // With no stored auth code the expected text is empty, so that row only checks that no
            // deactivation request starts; with a stored code, the tool reports that the record
            // can't be read.
            var (_, output) = _server.RunNActivate(LicenseServerFixture.NewInstallDir(authCode: storedAuthCode), "/k", WellFormedKey, "/d");

            Assert.Contains(message, output);
            Assert.DoesNotContain("Attempting key deactivation", output);
        }

        [Theory]
        [InlineData(0, "Evaluation Key must be specified.", "-RegisterNCacheForEvaluation", "-k", "EVALKEY")]
        [InlineData(134, "LicensingException: The licence record cannot be read by this build.", "-RegisterNCacheForEvaluation", "-k", "EVALKEY", "-EvaluationKey")]
        public void EvaluationRegistration_IsRefused(int exitCode, string message, params string[] args)
        {
            // Without -EvaluationKey the tool reports the missing key and exits 0. With it,
            // reading the record throws and the process ends with exit code 134 and the exception
            // text in its output.
            var (code, output) = _server.RunNActivate(LicenseServerFixture.NewInstallDir(), args);

            Assert.Equal(exitCode, code);
            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData(ActivationAction.Activate, LicenseServerHost.ActivationRefused)]
        [InlineData(ActivationAction.Deactivate, LicenseServerHost.DeactivationRefused)]
        public void LicensingController_ReachesServiceAndReportsItsRefusal(ActivationAction action, string refusal)
        {
            // The controller is pointed at this service through the process-wide licence
            // properties, so the URL is set to the service's /license path and put back in
            // finally.
            string previous = RegUtil.LicenseProperties.UserInfo.CloudUrl;
            RegUtil.LicenseProperties.UserInfo.CloudUrl = _server.Url + "/license";
            try
            {
                ActivateOnPremMachineResponse response = new PremiseLicensingController().ActivateMachine(
                    new ActivateOnPremMachineRequest { Action = action, ActivationText = "text", Edition = "Enterprise" });

                // The refusal comes back as data inside an HTTP 200 response: the error text and
                // code are the service's, and no auth code is issued.
                Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(refusal, response.Error);
                Assert.Equal(LicenseServerHost.ErrorCode, response.ErrorCode);
                Assert.True(string.IsNullOrEmpty(response.AuthCode));
            }
            finally
            {
                RegUtil.LicenseProperties.UserInfo.CloudUrl = previous;
            }
        }

        [Theory]
        [InlineData("false", "prod", LicenseServerHost.EvaluationRefused)]
        [InlineData("true", "prod", LicenseServerHost.EvaluationRefused)]
        [InlineData("true", "AWS", "You attempted to enable this license on a Amazon virtual machine.")]
        public void EvaluationStub_ReportsRefusal(string isCloud, string env, string refusal)
        {
            // EvaluateKey is given the service URL directly. The "AWS" environment with the cloud
            // flag gives a cloud-specific refusal, the other rows give the service's evaluation
            // refusal, and only the start of the result is compared.
            string result = new StubDll.StubDll().EvaluateKey("EVALKEY", isCloud, env, _server.Url);

            Assert.StartsWith(refusal, result);
        }
    }
}
