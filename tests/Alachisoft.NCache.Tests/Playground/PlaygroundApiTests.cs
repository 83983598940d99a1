/*
 * Integration tests for the playground API. The fixture commits a single "Hello" sample under
 * dotnet/Basic/code to a local git repository and serves it through GitHost.RepoHost on a free
 * loopback port. It then writes a JSON configuration and a stub cache script that point at that
 * repository and starts the API on Kestrel through WebApplicationFactory. All tests share the one
 * fixture and its HttpClient, and those that touch the sample call upgrade-playground before
 * extracting, building or configuring it. Output of builds, runs and scripts comes back over
 * SignalR connections made by ConnectHub and is polled with WaitFor. Dispose returns the process
 * console, stops both hosts and deletes the temp directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alachisoft.NCache.Playground.API.Controllers;
using LibGit2Sharp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using WebConsole;
using Xunit;

namespace Alachisoft.NCache.Tests.Playground
{
    // A local git repository of one sample, served by the git host stand-in, and the playground API on Kestrel.
    public sealed class PlaygroundApiFixture : IDisposable
    {
        /// <summary>
        /// Unique per fixture, so parallel runs or leftovers from earlier runs never share files.
        /// It holds the repository, configuration, stub script and logs, and Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "playground-" + Guid.NewGuid().ToString("N"));
        private readonly WebApplication _gitHost;
        /// <summary>
        /// Exposed so tests can create extra clients, for example ones that do not handle cookies
        /// and so carry the session only in a header.
        /// </summary>
        public readonly WebApplicationFactory<PlaygroundController> Factory;
        public readonly HttpClient Client;

        public PlaygroundApiFixture()
        {
            string repoDir = Path.Combine(_dir, "samples-repo");
            // The path must agree with the configuration below and with the operation path {
            // "Basic", "Hello" }. Hello.json names one tab, code/Program.cs, and that file's
            // "#region Sample" matches RegionToDisplay.
            string code = Path.Combine(repoDir, "dotnet", "Basic", "code");
            Directory.CreateDirectory(code);
            File.WriteAllText(Path.Combine(code, "Hello.json"), "{\"Title\":\"Hello\",\"Tabs\":[{\"Title\":\"Program.cs\",\"Path\":\"code/Program.cs\",\"Console\":true}]}");
            File.WriteAllText(Path.Combine(code, "Hello.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            // The sample uses CRLF line endings; RegionOfASampleWithLineFeedEndingsIsExtracted
            // covers the LF case.
            File.WriteAllText(Path.Combine(code, "Program.cs"), "class Program\r\n{\r\n    static void Main()\r\n    {\r\n#region Sample\r\n        System.Console.WriteLine(\"Hello from the sample\");\r\n#endregion\r\n    }\r\n}\r\n");
            string branch;
            // The commit needs staged files, so "*" stages all three. The branch name is read from
            // Head after the commit rather than assumed, and it is passed on as GitBranch.
            using (var repo = new Repository(Repository.Init(repoDir)))
            {
                Commands.Stage(repo, "*");
                var author = new Signature("t", "t@example.org", DateTimeOffset.Now);
                repo.Commit("samples", author, author);
                branch = repo.Head.FriendlyName;
            }

            // Port 0 lets the OS pick a free port. The host is started before the configuration is
            // written because the bound URL is read from Urls as SampleGitUrl.
            _gitHost = GitHost.RepoHost.Build(new[] { "--repo", repoDir, "--urls", "http://127.0.0.1:0" });
            // The constructor is synchronous, so startup is awaited by blocking.
            _gitHost.StartAsync().Wait();

            // WebApplicationFactory's manifest maps assembly names to project directories. The
            // entry whose key starts with the API assembly name gives the API project folder, from
            // which the options file and the build and verify scripts are taken.
            string apiDir = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MvcTestingAppManifest.json")))
                .AsObject().First(a => a.Key.StartsWith("Alachisoft.NCache.Playground.API,")).Value.GetValue<string>();
            string config = Path.Combine(_dir, "config.json");
            string configureScript = Path.Combine(_dir, "configure.ps1");
            // The stub accepts the four parameters and only echoes "<cache> on <servers>". That
            // echo is the exact hub line the configure-cache test waits for.
            File.WriteAllText(configureScript, "param($cache,$directory,$config,$servers)\nWrite-Output \"$cache on $servers\"\n");
            File.WriteAllText(config, new JsonObject
            {
                ["RootDirectory"] = Path.Combine(_dir, "samples"), ["JsonFile"] = "features.json", ["RegionToDisplay"] = "Sample",
                ["CodeDirectory"] = "code", ["SampleGitUrl"] = _gitHost.Urls.First(), ["GitBranch"] = branch,
                ["RefFile"] = Path.Combine(_dir, "samples.ref"), ["OptionsFile"] = Path.Combine(apiDir, "Configuration", "options")
            }.ToJsonString());

            // These settings override the API's configuration. The app config and cache script
            // point at the files made above, the build and verify scripts come from the API
            // project, and the Serilog file moves into the temp directory.
            Factory = new WebApplicationFactory<PlaygroundController>().WithWebHostBuilder(b => b
                .UseSetting("APP_CONFIGURATION", config)
                .UseSetting("BUILD_SAMPLE", Path.Combine(apiDir, "Scripts", "build.ps1"))
                .UseSetting("CACHE_CONFIGURATION", configureScript)
                .UseSetting("VERIFY_DOTNET", Path.Combine(apiDir, "Scripts", "verify-dotnet.ps1"))
                .UseSetting("Serilog:WriteTo:0:Args:path", Path.Combine(_dir, "logs", "playground.log")));
            // A real Kestrel listener on a free port is needed because the SignalR client in
            // ConnectHub makes its own connections to Client.BaseAddress.
            Factory.UseKestrel(0);
            Factory.StartServer();
            Client = Factory.CreateClient();
        }

        /// <summary>
        /// Each call opens a new hub connection that the caller must dispose. Every WriteLine
        /// message is queued as (line, process), dropping the client argument. The queue is
        /// concurrent because the handler runs on the connection's threads while the test polls it.
        /// </summary>
        public async Task<(HubConnection hub, ConcurrentQueue<(string line, string process)> lines)> ConnectHub()
        {
            var lines = new ConcurrentQueue<(string, string)>();
            var hub = new HubConnectionBuilder().WithUrl(new Uri(Client.BaseAddress, "console-hub")).Build();
            hub.On<string, string, string>("WriteLine", (line, client, process) => lines.Enqueue((line, process)));
            await hub.StartAsync();
            return (hub, lines);
        }

        public void Dispose()
        {
            // The API turned this process's console into the hub's; give it back.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetIn(new StreamReader(Console.OpenStandardInput()));
            // Clears the static flag that the console set-up leaves in this process, together with
            // the console restored above.
            SignalRConsole._alreadyConfigured = false;
            // The temp directory is deleted last, after both hosts that use files in it have
            // stopped.
            Factory.Dispose();
            _gitHost.StopAsync().Wait();
            Directory.Delete(_dir, true);
        }
    }

    // The API turns this process's Console into the hub's, so these tests run alone.
    [CollectionDefinition("Playground console", DisableParallelization = true)]
    public class PlaygroundConsoleCollection
    {
    }

    /// <summary>
    /// Shares the collection that disables parallelization, because the API takes over the process
    /// console.
    /// </summary>
    [Collection("Playground console")]
    public class PlaygroundApiTests : IClassFixture<PlaygroundApiFixture>
    {
        /// <summary>
        /// Operation path that resolves to dotnet/Basic/code/Hello.json in the served repository.
        /// </summary>
        private static readonly string[] Hello = { "Basic", "Hello" };
        private readonly PlaygroundApiFixture _f;

        public PlaygroundApiTests(PlaygroundApiFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public async Task SessionStartsAndTheHeaderCookieKeepsIt()
        {
            // With HandleCookies off, the session can persist only through the X-Session-Cookie
            // header sent back by hand.
            var client = _f.Factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false, BaseAddress = _f.Client.BaseAddress });
            // The first request carries no session. It returns the id in "data" and a
            // PlaygroundSession cookie in the response header.
            var first = await client.GetAsync("playground/get-session-id");
            string id = (await first.Content.ReadFromJsonAsync<JsonObject>())["data"].GetValue<string>();
            string cookie = first.Headers.GetValues("X-Session-Cookie").Single();
            Assert.StartsWith("PlaygroundSession=", cookie);

            // Sending the same header back must return the same id; without the header, a new
            // session would be expected.
            var again = new HttpRequestMessage(HttpMethod.Get, "playground/get-session-id");
            again.Headers.Add("X-Session-Cookie", cookie);
            var second = await client.SendAsync(again);
            Assert.Equal(id, (await second.Content.ReadFromJsonAsync<JsonObject>())["data"].GetValue<string>());
        }

        [Fact]
        public async Task SampleFromLocalRepositoryIsFetchedBuiltAndRunWithItsOutputOnTheHub()
        {
            // extract-code returns each tab's region code and the full path of its file on disk.
            Assert.True((await _f.Client.GetFromJsonAsync<JsonObject>("playground/upgrade-playground"))["isValid"].GetValue<bool>());
            var extracted = await (await _f.Client.PostAsJsonAsync("playground/extract-code", new { OperationType = Hello })).Content.ReadFromJsonAsync<JsonObject>();
            var tab = extracted["tabs"][0];
            Assert.Contains("Hello from the sample", tab["code"].GetValue<string>());

            var (hub, lines) = await _f.ConnectHub();
            // The edit is made to the whole file at the tab's path, not just the extracted region,
            // so the build gets a complete program.
            string edited = File.ReadAllText(tab["path"].GetValue<string>()).Replace("Hello from the sample", "Hello, edited sample");
            // The same connection and client serve both steps. Only WebProcessId changes, from
            // "build" to "run", so the two outputs can be told apart on the hub.
            var signalR = new { hub.ConnectionId, ClientId = "c1", WebProcessId = "build" };
            var built = await _f.Client.PostAsJsonAsync("playground/build-project", new { OperationType = Hello, CodeFile = "Program.cs", Code = edited, SignalR = signalR });
            Assert.True((await built.Content.ReadFromJsonAsync<JsonObject>())["isValid"].GetValue<bool>());

            // execute-code returns before output is streamed, so the test polls the hub. The
            // edited text appearing under "run" shows the build used the posted code.
            var ran = await _f.Client.PostAsJsonAsync("playground/execute-code", new { OperationType = Hello, SignalR = signalR with { WebProcessId = "run" } });
            Assert.Equal(HttpStatusCode.OK, ran.StatusCode);
            await WaitFor(() => lines.Contains(("Hello, edited sample", "run")));
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task CodeThatDoesNotCompileIsAFailedBuildWithTheCompilerErrorOnTheHub()
        {
            await _f.Client.GetAsync("playground/upgrade-playground");
            var (hub, lines) = await _f.ConnectHub();
            // Missing is undefined, so compilation fails with CS0103. isValid must be false and
            // the compiler error must reach the hub tagged "broken".
            var built = await _f.Client.PostAsJsonAsync("playground/build-project", new
            {
                OperationType = Hello, CodeFile = "Program.cs", Code = "class Program { static void Main() { Missing(); } }",
                SignalR = new { hub.ConnectionId, ClientId = "c2", WebProcessId = "broken" }
            });
            Assert.False((await built.Content.ReadFromJsonAsync<JsonObject>())["isValid"].GetValue<bool>());
            await WaitFor(() => lines.Any(l => l.process == "broken" && l.line.Contains("error CS0103")));
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task ExecutingAnOperationMissingFromTheSamplesGivesTheExecutionError()
        {
            // No such feature folder exists. The error response echoes WebProcessId as processId,
            // and no hub is needed since the request is rejected.
            var response = await _f.Client.PostAsJsonAsync("playground/execute-code", new
            {
                OperationType = new[] { "NoSuchFeature", "Nothing" },
                SignalR = new { ConnectionId = "none", ClientId = "c3", WebProcessId = "p3" }
            });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var error = await response.Content.ReadFromJsonAsync<JsonObject>();
            Assert.Equal("Directory you are trying to access is missing", error["error"].GetValue<string>());
            Assert.Equal("p3", error["processId"].GetValue<string>());
        }

        [Fact]
        public async Task ChoosingTheSampleLanguageKeepsTheSamplesFound()
        {
            await _f.Client.GetAsync("playground/upgrade-playground");
            // set-info with sampleLang=dotnet must still find the sample; extract-code afterwards
            // is expected to return the same code.
            Assert.True((await _f.Client.GetFromJsonAsync<JsonObject>("playground/set-info?sampleLang=dotnet"))["isValid"].GetValue<bool>());
            var extracted = await _f.Client.PostAsJsonAsync("playground/extract-code", new { OperationType = Hello });
            Assert.Equal(HttpStatusCode.OK, extracted.StatusCode);
            Assert.Contains("Hello from the sample", (await extracted.Content.ReadFromJsonAsync<JsonObject>())["tabs"][0]["code"].GetValue<string>());
        }

        [Fact]
        public async Task ConfiguringACachePassesTheRequestedServersToTheConfigurationScript()
        {
            await _f.Client.GetAsync("playground/upgrade-playground");
            var extracted = await (await _f.Client.PostAsJsonAsync("playground/extract-code", new { OperationType = Hello })).Content.ReadFromJsonAsync<JsonObject>();
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(extracted["tabs"][0]["path"].GetValue<string>()), "bin"));
            var (hub, lines) = await _f.ConnectHub();
            // The expected hub line is exactly the stub's echo of $cache and $servers, so it shows
            // both values reached the script unchanged, with the comma list intact.
            var configured = await _f.Client.PostAsJsonAsync("playground/configure-cache", new
            {
                OperationType = Hello, CacheName = "demoCache", Servers = "127.0.0.1,127.0.0.2", ScriptPath = Path.GetTempPath(),
                SignalR = new { hub.ConnectionId, ClientId = "c6", WebProcessId = "configure" }
            });
            Assert.Equal(HttpStatusCode.OK, configured.StatusCode);
            await WaitFor(() => lines.Contains(("demoCache on 127.0.0.1,127.0.0.2", "configure")));
            await hub.DisposeAsync();
        }

        [Fact]
        public void RegionOfASampleWithLineFeedEndingsIsExtracted()
        {
            // Calls CodeExtraction directly, without the hosts, using a file with LF endings. The
            // unique name and the finally block keep the temp file from lingering.
            string file = Path.Combine(Path.GetTempPath(), "playground-lf-" + Guid.NewGuid().ToString("N") + ".cs");
            File.WriteAllText(file, "class Program\n{\n    static void Main()\n    {\n#region Sample\n        System.Console.WriteLine(\"Hello\");\n#endregion\n    }\n}\n");
            try
            {
                Assert.Contains("System.Console.WriteLine(\"Hello\");", new Alachisoft.NCache.Playground.API.Extraction.CodeExtraction("Sample").Extract(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task HubLineForOneConnectionReachesOnlyThatConnection()
        {
            // Three connections are opened: "writer" sends, "mine" is the target and "other" must
            // stay silent.
            var (mine, myLines) = await _f.ConnectHub();
            var (other, otherLines) = await _f.ConnectHub();
            var (writer, _) = await _f.ConnectHub();
            // Arguments in order are line, client id, target connection id and process id. The
            // message is addressed to mine.ConnectionId only.
            await writer.InvokeAsync("WriteLineMessage", "only for mine", "c5", mine.ConnectionId, "p5");
            await WaitFor(() => myLines.Contains(("only for mine", "p5")));
            // Waiting after mine has received the line gives a misrouted copy time to reach other
            // before the negative check.
            await Task.Delay(500);
            Assert.DoesNotContain(otherLines, l => l.process == "p5");
            await writer.DisposeAsync();
            await other.DisposeAsync();
            await mine.DisposeAsync();
        }

        [Fact]
        public async Task EachUserOfASharedEnvironmentLevelGetsTheirOwnEnvironment()
        {
            // Each user has a client and a session of their own.
            var users = new System.Collections.Generic.Dictionary<string, (HttpClient client, string cookie)>();
            // Each user gets a client without cookie handling and its own session cookie taken
            // from the header.
            foreach (string user in new[] { "first-user", "second-user" })
            {
                var client = _f.Factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false, BaseAddress = _f.Client.BaseAddress });
                var started = await client.GetAsync("playground/get-session-id");
                await started.Content.ReadFromJsonAsync<JsonObject>();
                users[user] = (client, started.Headers.GetValues("X-Session-Cookie").Single());
            }

            // The variable is process-wide, so the finally block clears it to keep it from leaking
            // into other tests.
            Environment.SetEnvironmentVariable("PG_LEVEL", "L1");
            try
            {
                foreach (var (user, (client, cookie)) in users)
                {
                    // Both set-env and get-env carry that user's cookie. get-env must report the
                    // userId just set for that same session.
                    var set = new HttpRequestMessage(HttpMethod.Get, "playground/set-env?userId=" + user + "&userName=" + user);
                    set.Headers.Add("X-Session-Cookie", cookie);
                    Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(set)).StatusCode);

                    var get = new HttpRequestMessage(HttpMethod.Get, "playground/get-env");
                    get.Headers.Add("X-Session-Cookie", cookie);
                    var env = await (await client.SendAsync(get)).Content.ReadFromJsonAsync<JsonObject>();
                    Assert.True(env["isValid"].GetValue<bool>());
                    Assert.Equal(user, env["userId"].GetValue<string>());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PG_LEVEL", null);
            }
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 seconds. It then checks once more, so a
        /// timeout fails with a false assertion rather than silently.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }
    }
}
