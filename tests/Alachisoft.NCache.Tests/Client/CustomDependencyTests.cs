/*
 * Tests a custom dependency provider that the cache loads from a deployed assembly.
 * FlagFileDependencyProvider takes its folder from the provider parameter "folder". For each item
 * it builds a dependency that reports a change once a named flag file exists in that folder. The
 * test copies the test assembly into the cache's deploy folder and writes a config that registers
 * the provider under the name "flags". It then starts that cache on the shared server and checks
 * that items depending on the flag are removed once the file appears. An item without a dependency
 * stays.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Runtime.CustomDependencyProviders;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.SocketServer;
using Xunit;

namespace Alachisoft.NCache.Tests.Client
{
    /// <summary>A custom dependency provider: an item's dependency changes once its flag file exists in the provider's folder.</summary>
    public class FlagFileDependencyProvider : ICustomDependencyProvider
    {
        private string _folder;

        /// <summary>
        /// CreateDependency builds paths from _folder, so it relies on Init having set it from the
        /// "folder" parameter first.
        /// </summary>
        public void Init(IDictionary<string, string> parameters, string cacheName) { _folder = parameters["folder"]; }

        public ExtensibleDependency CreateDependency(string key, IDictionary<string, string> dependencyParameters)
        {
            // The flag name comes from each item's own dependency parameters. For example, the
            // fixture folder plus "changed.flag" gives the path this dependency checks.
            return new FlagFileDependency(Path.Combine(_folder, dependencyParameters["flag"]));
        }

        public void Dispose() { }

        private class FlagFileDependency : ExtensibleDependency
        {
            private readonly string _path;

            public FlagFileDependency(string path) { _path = path; }

            /// <summary>
            /// Only the file's existence counts, not its content, so the empty file the test writes
            /// is enough.
            /// </summary>
            public override bool HasChanged => File.Exists(_path);

            /// <summary>
            /// Returns true with no setup, since HasChanged checks the file each time it is read.
            /// </summary>
            public override bool Initialize() => true;
        }
    }

    [Collection("Client API")]
    public class CustomDependencyTests
    {
        private readonly ClientServerFixture _fixture;

        public CustomDependencyTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ItemWithACustomDependencyGoesOnceTheDeployedProviderReportsItChanged()
        {
            const string name = "depCache";
            Directory.CreateDirectory(Path.Combine(_fixture.Dir, "deploy", name));
            // The copy takes the name given in the config's full-name attribute. Overwriting lets
            // a rerun replace an earlier copy.
            File.Copy(typeof(FlagFileDependencyProvider).Assembly.Location, Path.Combine(_fixture.Dir, "deploy", name, "Alachisoft.NCache.Tests.dll"), true);
            string config = Path.Combine(_fixture.Dir, "config", name + ".ncconf");
            // The provider's folder parameter is the fixture's folder, which is where the test
            // later writes the flag file.
            File.WriteAllText(config,
                "<configuration><cache-config cache-name=\"" + name + "\">" +
                "<cache-settings inproc=\"False\"><logging enabled=\"False\"/><cleanup interval=\"1\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/><cache-topology topology=\"local-cache\"/>" +
                "<custom-dependency enabled=\"True\"><provider provider-name=\"flags\" assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" +
                typeof(FlagFileDependencyProvider).FullName + "\" full-name=\"Alachisoft.NCache.Tests.dll\" default-provider=\"False\">" +
                "<parameter name=\"folder\" value=\"" + _fixture.Dir + "\"/></provider></custom-dependency>" +
                "</cache-settings></cache-config></configuration>");
            CacheProvider.Provider.StartCache(config, name);
            try
            {
                using (ICache cache = _fixture.Open(name))
                {
                    cache.Add("watched", new CacheItem("v1") { Dependency = new CustomDependency("flags", new Dictionary<string, string> { ["flag"] = "changed.flag" }) });
                    cache.Add("plain", "v2");
                    AggregateCacheDependency both = new AggregateCacheDependency();
                    // The aggregate holds one flag that is never written and one that is. The
                    // assertions below show that one changed member is enough to remove the item.
                    both.Add(new CustomDependency("flags", new Dictionary<string, string> { ["flag"] = "unchanged.flag" }), new CustomDependency("flags", new Dictionary<string, string> { ["flag"] = "changed.flag" }));
                    cache.Add("both", new CacheItem("v3") { Dependency = both });
                    Assert.Equal("v1", cache.Get<string>("watched"));

                    File.WriteAllText(Path.Combine(_fixture.Dir, "changed.flag"), "");
                    // Polls up to 100 times at 100 ms each, about 10 seconds in all, and stops
                    // early once both dependent items are gone.
                    for (int i = 0; i < 100 && (cache.Contains("watched") || cache.Contains("both")); i++)
                        Thread.Sleep(100);

                    Assert.False(cache.Contains("watched"));
                    Assert.False(cache.Contains("both"));
                    Assert.Equal("v2", cache.Get<string>("plain"));
                }
            }
            finally
            {
                // Stopped in finally so that a failed assertion does not leave depCache running
                // for the rest of the collection.
                CacheProvider.Provider.StopCache(name);
            }
        }
    }
}
