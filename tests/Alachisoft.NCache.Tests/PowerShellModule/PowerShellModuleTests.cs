/*
 * Runs the module's cmdlets in an in-process PowerShell runspace, and the stress tool through its
 * entry point, against the client fixture's running cache. The items they write are checked
 * through a separate client handle, and bad or missing parameters must be refused. Shell builds
 * the runspace with the module imported, and the management tests use it too. Each cache test
 * clears the cache first, so any item found afterwards comes from the command just run.
 */
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Alachisoft.NCache.Automation.ToolsBase;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Tests.Client;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>The module's cmdlets in a PowerShell runspace, and the stress tool's start, against the client fixture's cache.</summary>
    [Collection("Client API")]
    public class PowerShellModuleTests
    {
        private readonly ClientServerFixture _fixture;

        public PowerShellModuleTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Imports the assembly holding StresstestBase as a binary module; each call returns a new
        /// shell that the caller disposes.
        /// </summary>
        internal static PowerShell Shell()
        {
            // CreateDefault2 loads only the core commands, so the cmdlets under test come from the
            // imported module.
            InitialSessionState state = InitialSessionState.CreateDefault2();
            state.ImportPSModule(new[] { typeof(StresstestBase).Assembly.Location });
            return PowerShell.Create(state);
        }

        [Fact]
        public void TestStressCmdletWritesItemsToTheCache()
        {
            using (ICache cache = _fixture.Open())
            using (PowerShell ps = Shell())
            {
                cache.Clear();
                // Four items over two iterations; NoLogo is a switch with no value.
                var output = ps.AddCommand("Test-Stress").AddParameter("CacheName", ClientServerFixture.CacheName)
                    .AddParameter("Server", "127.0.0.1:" + _fixture.Connections.Port)
                    .AddParameter("ItemsCount", 4).AddParameter("TestCaseIterations", 2).AddParameter("NoLogo").Invoke();

                Assert.False(ps.HadErrors);
                Assert.Contains(output, line => line.ToString().Contains("ended"));
                // 0:3 is the key the test expects for the last of four items, as the start test
                // below expects 0:2 for three.
                Assert.True(cache.Contains("0:3"));
            }
        }

        [Fact]
        public void AddTestDataCmdletFillsTheCache()
        {
            using (ICache cache = _fixture.Open())
            using (PowerShell ps = Shell())
            {
                cache.Clear();
                var output = ps.AddCommand("Add-TestData").AddParameter("CacheName", ClientServerFixture.CacheName)
                    .AddParameter("Server", "127.0.0.1:" + _fixture.Connections.Port).AddParameter("ItemCount", 3).Invoke();

                Assert.False(ps.HadErrors);
                Assert.Contains(output, line => line.ToString().Contains("New cache count :      3"));
                // With ItemCount 3 the test expects key 2 to be present and a count of 3 after the
                // clear.
                Assert.True(cache.Contains("2"));
            }
        }

        [Fact]
        public void CmdletWithABadParameterValueIsRefused()
        {
            using (PowerShell ps = Shell())
            {
                // Text that cannot convert to the item count fails binding, so Invoke throws
                // rather than writing an error record.
                ps.AddCommand("Add-TestData").AddParameter("CacheName", "c").AddParameter("ItemCount", "many");
                Assert.Throws<ParameterBindingException>(() => ps.Invoke());
            }
        }

        [Fact]
        public void CmdletWithoutItsMandatoryParameterIsRefused()
        {
            using (PowerShell ps = Shell())
            {
                // CacheName is left out; the test expects it to be mandatory, which throws at
                // binding.
                ps.AddCommand("Test-Stress").AddParameter("Server", "127.0.0.1");
                Assert.Throws<ParameterBindingException>(() => ps.Invoke());
            }
        }

        [Fact]
        public void StressToolStartRunsTheTestFromTheCommandLine()
        {
            using (ICache cache = _fixture.Open())
            {
                cache.Clear();
                string[] args = { "--cache-name", ClientServerFixture.CacheName, "--server", "127.0.0.1:" + _fixture.Connections.Port,
                    "--items-count", "3", "--test-case-iterations", "1", "--no-logo" };
                // Calls the tool's entry point with the args array as its one parameter, as a
                // command line would.
                typeof(Alachisoft.NCache.Tools.StressTestTool.StressTest).Assembly.EntryPoint.Invoke(null, new object[] { args });

                Assert.True(cache.Contains("0:2"));
            }
        }

        [Fact]
        public void StressToolRefusesAnUnknownSwitchInsteadOfTakingItAsTheCacheName()
        {
            var tool = new Alachisoft.NCache.Tools.StressTestTool.StressTest();

            // The unknown switch must raise ArgumentException naming it rather than being taken as
            // a value.
            var refused = Assert.Throws<System.ArgumentException>(() => tool.InitializeCommandLinePrameters(new[] { "--cache-name", ClientServerFixture.CacheName, "--bogus", "3" }));
            Assert.Equal("Invalid argument: --bogus", refused.Message);
        }
    }
}
