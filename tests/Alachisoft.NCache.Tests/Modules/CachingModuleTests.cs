/*
 * Checks that a local cache loads each module named in its configuration's modules element and
 * hands client calls to it. Two test modules are defined here: one that echoes a call's target and
 * arguments, and a variant that accepts only replicated topologies. Each test instance makes a
 * fresh temporary install root and points NCACHE_INSTALL_DIR at it; Dispose restores the variable
 * and deletes the root. Deploy registers a module and links this test's output folder as its
 * folder, and only then can Start inject the modules element into a local cache configuration and
 * start that cache. The collection attribute keeps these tests from running alongside the others
 * in "Persistence install", since the environment variable is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Configuration;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Tests.Cache;
using Xunit;

namespace Alachisoft.NCache.Tests.Modules
{
    /// <summary>A user's module for a local cache: answers a call with its target and arguments.</summary>
    public class EchoModule : CachingModule
    {
        public EchoModule(CacheContext context) : base(context)
        {
            // The test later looks the module up as "echo", so it expects the name lookup to
            // ignore case.
            Name = "Echo";
        }

        public override long ModuleSize => 0;

        /// <summary>
        /// Only Local is listed. Starting a cache of a topology outside this list fails with "does
        /// not support … Topology".
        /// </summary>
        public override IList<CacheTopology> SupportedTopologies { get; set; } = new List<CacheTopology> { CacheTopology.Local };

        public override List<byte[]> ProcessCommand(string clientID, List<byte[]> commandBuffer, Address destination)
        {
            // The first buffer is read back as an RPCCallInfo, with the cache name given to the
            // formatter.
            RPCCallInfo call = (RPCCallInfo)CompactBinaryFormatter.FromByteBuffer(commandBuffer[0], CacheName);
            // The cast requires the arguments to be an object array; any other type makes
            // ProcessCommand throw.
            object[] arguments = (object[])call.Arguments;
            // Joins the arguments with commas and appends the cache's configured name. For
            // example, AddDocument with { "doc", 7 } on modcache returns a single buffer holding
            // "AddDocument(doc,7) on modcache".
            return new List<byte[]> { CompactBinaryFormatter.ToByteBuffer(call.Target + "(" + string.Join(",", arguments) + ") on " + CacheContext.CacheConfig.Name, CacheName) };
        }

        public override void ProcessInternalCommand(string clientID, object[] args)
        {
        }

        protected override void GetBucketStats(ref BucketStatistics bucketStatistics, int buckeId)
        {
        }
    }

    /// <summary>A user's module for replicated caches only.</summary>
    public class ReplicatedEchoModule : EchoModule
    {
        public ReplicatedEchoModule(CacheContext context) : base(context)
        {
            // Replaces the inherited Local-only list, so a local cache configured with this module
            // fails to start.
            SupportedTopologies = new List<CacheTopology> { CacheTopology.Replicated };
        }
    }

    /// <summary>A cache loads the modules its configuration names from the install's modules folder, as registered in modules.ncconf.</summary>
    [Collection("Persistence install")]
    public class CachingModuleTests : IDisposable
    {
        /// <summary>
        /// Read when the instance is created, so Dispose can put back whatever value the process
        /// had before this test.
        /// </summary>
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-modules-" + Guid.NewGuid().ToString("N"));

        public CachingModuleTests()
        {
            // The modules folder must exist before Deploy creates links inside it.
            Directory.CreateDirectory(Path.Combine(_root, "modules"));
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            Directory.Delete(_root, true);
        }

        // Registers the module in modules.ncconf and lays its assembly (this folder's) under modules/<name>.
        private static void Deploy(string name, string assembly, string className)
        {
            // Reads the variable the constructor set, so this works only inside a test instance.
            // The link points modules/<name> at the test output folder, which makes that folder's
            // assemblies load as the module's files without being copied.
            Directory.CreateSymbolicLink(Path.Combine(Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR"), "modules", name), AppContext.BaseDirectory);
            new CachingModuleManager().RegisterCachingModule(new ExternalModuleConfiguration { ModuleName = name, AssemblyName = assembly, ClassName = className });
        }

        private static Caching.Cache Start(string cacheName, string moduleName, string parameter = "<parameter name=\"Greeting\" value=\"hi\"/>")
        {
            // The default parameter sets Greeting to "hi", which the first test reads back from
            // the module's configuration.
            string modules = "<modules><module name=\"" + moduleName + "\" enable=\"True\">" + parameter + "</module></modules>";
            // Splices the modules element in just before the closing cache-settings tag of the
            // local configuration. Replace changes every occurrence, so the configuration must
            // contain that tag once.
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(LocalCacheFixture.Config(cacheName).Replace("</cache-settings>", modules + "</cache-settings>"), cacheName);
            // Module errors show up here: the failing cases in the second test throw
            // ConfigurationException from this Start call.
            cache.Start();
            return cache;
        }

        [Fact]
        public void ACacheConfiguredWithAModule_LoadsItAndPassesItTheClientsCalls()
        {
            Deploy("Echo", "Alachisoft.NCache.Tests.dll", typeof(EchoModule).FullName);
            using (Caching.Cache cache = Start("modcache", "Echo"))
            {
                // The module is looked up by the lowercase name, while its own Name is "Echo".
                CachingModule module = cache.Context.CachingModuleManager.GetModule("echo");
                Assert.Equal(new[] { "Echo" }, cache.Context.CachingModuleManager.ConfiguredModules);
                Assert.Equal("hi", module.CacheContext.Config.Parameters["Greeting"]);

                RPCCallInfo call = new RPCCallInfo { ObjectUID = "w1", Target = "AddDocument", TargetType = TargetType.ObjectInstanceCall, Overload = -1, Arguments = new object[] { "doc", 7 }, OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle) };
                // The call is serialized with the cache's name and passed with no destination,
                // just as the module would receive it from a client.
                List<byte[]> response = module.ProcessCommand("client", new List<byte[]> { CompactBinaryFormatter.ToByteBuffer(call, "modcache") }, null);

                Assert.Equal("AddDocument(doc,7) on modcache", CompactBinaryFormatter.FromByteBuffer(response[0], "modcache"));
            }
        }

        [Fact]
        public void AModuleNotRegisteredNotForTheTopologyOrWithARelativeIndexPath_StopsTheCachesStart()
        {
            // "Missing" was never deployed, so there is nothing about it in modules.ncconf.
            Assert.Contains("does not exist in modules.ncconf", Assert.Throws<ConfigurationException>(() => Start("nomod", "Missing")).Message);

            Deploy("Echo", "Alachisoft.NCache.Tests.dll", typeof(EchoModule).FullName);
            // The module itself is registered this time; only the relative IndexPath parameter
            // makes the start fail.
            Assert.Contains("Please provide an absolute path", Assert.Throws<ConfigurationException>(() => Start("relmod", "Echo", "<parameter name=\"IndexPath\" value=\"relative/index\"/>")).Message);

            Deploy("ReplicatedEcho", "Alachisoft.NCache.Tests.dll", typeof(ReplicatedEchoModule).FullName);
            // The module is registered and found, but its topology list does not include Local.
            Assert.Contains("does not support Local Topology", Assert.Throws<ConfigurationException>(() => Start("replmod", "ReplicatedEcho")).Message);
        }

        [Fact]
        public void TheSampleModuleOfTheEngine_LoadsInALocalCache()
        {
            // The assembly name resolves inside the linked test output folder, so the engine's own
            // assembly must be there for the sample module to load.
            Deploy("SimpleModule", "Alachisoft.NCache.Cache.dll", "Alachisoft.NCache.Extensibility.Module.SimpleModule");
            using (Caching.Cache cache = Start("simplemod", "SimpleModule"))
            {
                Assert.Equal(new[] { "SimpleModule" }, cache.Context.CachingModuleManager.ConfiguredModules);
            }
        }
    }
}
