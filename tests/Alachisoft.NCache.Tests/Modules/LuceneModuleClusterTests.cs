/*
 * Sets up and runs the Lucene module on a two-member partition-of-replicas cache. Each test
 * instance makes a fresh install root, links this test's output folder as the module's folder and
 * registers the module; Dispose restores NCACHE_INSTALL_DIR, reloads the service configuration and
 * deletes the root. Config builds one member's cache XML with the module's IndexPath. GenerateMap
 * must run for a member's index path before that member starts: it writes the bucket map through
 * management servers started on both addresses. Call serializes one module call for a chosen
 * member and sends it through the client's non-public Send, which Send reaches by reflection. The
 * test indexes on b through a client connected to a, searches there, and checks that b's error
 * comes back as itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Mirroring;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ModuleManagement;
using Alachisoft.NCache.Management.StateTransfer;
using Alachisoft.NCache.Extensibility.Configuration;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.LuceneCachingModule.ReplicationEngine;
using Alachisoft.NCache.Module.Lucene.RPCFramework;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Tests.Cluster;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;
using Alachisoft.NCache.Common.Protobuf;
using Command = Alachisoft.NCache.Common.Protobuf.Command;
using Alachisoft.NCache.SocketServer;
using Xunit;
using NewDom = Alachisoft.NCache.Config.NewDom;
using LuceneModule = Alachisoft.NCache.LuceneCachingModule.LuceneCachingModule;
using ExecutionContext = Alachisoft.NCache.Common.Module.ExecutionContext;

namespace Alachisoft.NCache.Tests.Modules
{
    /// <summary>
    /// The Lucene module on a two-member partition-of-replicas cache (127.0.0.1 and 127.0.0.2): each
    /// member loads it from its configuration with its own bucket map, and a client call made on one
    /// member for the other runs on the other.
    /// </summary>
    [Collection("Persistence install")]
    public partial class LuceneModuleClusterTests : IDisposable
    {
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        /// <summary>
        /// A GUID in "N" format, 32 hex digits, gives each test instance its own root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-lucene-cluster-" + Guid.NewGuid().ToString("N"));

        public LuceneModuleClusterTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "modules"));
            Lucene.LuceneMetadataFolder.Take();
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _root);
            // The link makes the test output folder serve as the Lucene module's folder, so its
            // assembly loads from there.
            Directory.CreateSymbolicLink(Path.Combine(_root, "modules", ModuleUtil.LUCENE_MODULE_NAME), AppContext.BaseDirectory);
            // Records the module in modules.ncconf under the new root; both members'
            // configurations name it.
            new CachingModuleManager().RegisterCachingModule(new ExternalModuleConfiguration { ModuleName = ModuleUtil.LUCENE_MODULE_NAME, AssemblyName = "Alachisoft.NCache.LuceneCachingModule.dll", ClassName = typeof(LuceneModule).FullName });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            // Reloads once the variable is restored, mirroring the Load in GenerateMap that read
            // the file written under this root.
            ServiceConfiguration.Load();
            // An IOException during cleanup is ignored, so a file still in use does not fail an
            // otherwise finished test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private string Config(string name, int port, int portA, int portB, string indexPath)
        {
            // The channel port is this member's own port, while the deployment lists both members.
            // For example, Config(name, portB, portA, portB, pathB) is member b's configuration,
            // with its logs under log-<portB> and its index at pathB.
            return "<configuration><cache-config cache-name=\"" + name + "\"><cache-settings inproc=\"False\">" +
                "<logging enabled=\"True\" trace-errors=\"True\" log-path=\"" + Path.Combine(_root, "log-" + port) + "\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/>" +
                "<cache-topology topology=\"partitioned-replica\"><cluster-settings operation-timeout=\"10\"><channel tcp-port=\"" + port + "\"/></cluster-settings></cache-topology>" +
                "<modules><module name=\"" + ModuleUtil.LUCENE_MODULE_NAME + "\" enable=\"True\"><parameter name=\"IndexPath\" value=\"" + indexPath + "\"/></module></modules>" +
                "</cache-settings><cache-deployment><servers>" +
                "<server-node ip=\"127.0.0.1\" port=\"" + portA + "\"/><server-node ip=\"127.0.0.2\" port=\"" + portB + "\"/>" +
                "</servers></cache-deployment></cache-config></configuration>";
        }

        /// <summary>
        /// The map the management writes when the cache is made (or, through <paramref name="generate"/>, when a
        /// node is added): dealt by the module's map generator over the management port of each node
        /// (127.0.0.1 and 127.0.0.2, each served here), beside the index.
        /// </summary>
        private void GenerateMap(string indexPath, string name, int portA, int portB, Func<ModuleDistributionGenerator, bool> generate = null)
        {
            // A fresh port for each call. Both management servers share it, on different loopback
            // addresses.
            int managementPort = Tests.Management.ManagementServiceFixture.FreePort();
            Directory.CreateDirectory(indexPath);
            Directory.CreateDirectory(Path.Combine(_root, "bin", "service"));
            // The management port goes into the daemon configuration under the install root, and
            // the Load just below reads it.
            File.WriteAllText(Path.Combine(_root, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings><add key=\"NCacheServer.ManagementPort\" value=\"" + managementPort + "\"/></appSettings></configuration>");
            ServiceConfiguration.Load();
            CacheServer nodeA = new CacheServer(), nodeB = new CacheServer();
            // Both servers must be listening before the generator deals the map, since it works
            // over each node's management port.
            nodeA.StartManagement(System.Net.IPAddress.Parse("127.0.0.1"), managementPort);
            nodeB.StartManagement(System.Net.IPAddress.Parse("127.0.0.2"), managementPort);
            try
            {
                // The topology and the two nodes with their ports match what Config writes, so the
                // map covers the same members.
                var config = new NewDom.CacheServerConfig { Name = name, CacheDeployment = new NewDom.CacheDeployment() };
                config.CacheSettings.CacheTopology.Topology = "partitioned-replica";
                config.CacheDeployment.Servers.NodesList.Add(new NewDom.ServerNode("127.0.0.1") { Port = portA });
                config.CacheDeployment.Servers.NodesList.Add(new NewDom.ServerNode("127.0.0.2") { Port = portB });
                var generator = new ModuleDistributionGenerator(config, 1000);
                // With no delegate, the map is dealt at startup over both nodes beside indexPath;
                // otherwise the delegate chooses the activity. Either way the result must be true.
                Assert.True(generate?.Invoke(generator) ?? generator.GenerateAndPropagateMap(ClusterActivity.Startup, new ArrayList { "127.0.0.1", "127.0.0.2" }, indexPath, true));
            }
            finally
            {
                // Stopped in finally so the port is free for the next call even when the assertion
                // fails.
                nodeA.StopManagement();
                nodeB.StopManagement();
            }
        }

        /// <summary>A client's module call as it travels: the compact-serialized call, sent to the member the client is connected to for <paramref name="destination"/>.</summary>
        private static object Call(NCache.Client.Cache client, Address destination, string objectUid, string target, TargetType type, params object[] arguments)
        {
            // Every call goes out as overload 1 with a write context, whatever its target.
            var call = new RPCCallInfo { ObjectUID = objectUid, Target = target, TargetType = type, Overload = 1, Arguments = arguments, OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle) };
            // Target IP and port select the member that runs the call; the client stays connected
            // to a.
            var command = new ModuleCommand { moduleName = ModuleUtil.LUCENE_MODULE_NAME, targetIp = destination.IpAddress.ToString(), targetPort = destination.Port };
            command.payload.Add(CompactBinaryFormatter.ToByteBuffer(call, "lucluster"));
            Response response = Send(client, new Command { moduleCommand = command });
            // Only the first payload buffer is read. When the member raised an error, that
            // exception object comes back here as the result.
            return CompactBinaryFormatter.FromByteBuffer(response.modulePayload[0], "lucluster");
        }

        /// <summary>The client's own send of a command (internal to the client library, as the module's client calls it).</summary>
        private static Response Send(NCache.Client.Cache client, Command command)
        {
            // Looks up an instance method named "Send" that is not public, and invokes it with the
            // command as its only argument.
            return (Response)typeof(NCache.Client.Cache).GetMethod("Send", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(client, new object[] { command });
        }

        private static Document Book(string id, string title)
        {
            // id is a StringField, indexed as a single token. title is a TextField, which is
            // analyzed. Both are stored, so Doc can return the id.
            return new Document { new StringField("id", id, Field.Store.YES), new TextField("title", title, Field.Store.YES) };
        }

        [Fact]
        public void OnTwoMembers_AClientOfOneMemberIndexesOnTheOther_AndFindsTheDocumentsThere_AndACallOnAnUnknownObjectGetsThatError()
        {
            const string name = "lucluster";
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            Address b = new Address("127.0.0.2", portB);
            string pathA = Path.Combine(_root, "index-a"), pathB = Path.Combine(_root, "index-b");
            // The default startup map over both nodes is written beside each member's index before
            // either member starts.
            GenerateMap(pathA, name, portA, portB);
            GenerateMap(pathB, name, portA, portB);

            // Member a runs as the service runs it, with its client listener; member b beside it.
            string configA = Path.Combine(_root, "config-a.ncconf");
            File.WriteAllText(configA, Config(name, portA, portA, portB, pathA));
            var serverA = new CacheServer();
            var connections = new ConnectionManager();
            serverA.StartCache(configA, name);
            // Set before the client listener starts, and cleared in finally after it stops.
            CacheProvider.Provider = serverA;
            Caching.Cache cacheB = Caching.Cache.CreateFromConfigString(Config(name, portB, portA, portB, pathB), name);
            try
            {
                cacheB.Start();
                // A fixed three-second wait after b starts and before the client listener opens.
                Thread.Sleep(3000);
                connections.Start(System.Net.IPAddress.Loopback, 0);
                using NCache.Client.Cache client = NCache.Client.CacheManager.GetCache(name, new NCache.Client.CacheConnectionOptions { ServerList = new List<NCache.Client.ServerInfo> { new NCache.Client.ServerInfo("127.0.0.1", connections.Port) } });

                // Creates a directory named "dir" on b for the index "books"; the call returns
                // true on success.
                Assert.Equal(true, Call(client, b, "dir", "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, "books", null));
                Assert.Equal(true, Call(client, b, "writer", typeof(IndexWriter).FullName, TargetType.ObjectCreation,
                    new SurrogateIdentifier { ObjectUID = "dir" }, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48))));
                Call(client, b, "writer", MethodName.AddDocument, TargetType.ObjectInstanceCall, Book("1", "lucene in action"));
                Call(client, b, "writer", MethodName.AddDocument, TargetType.ObjectInstanceCall, Book("2", "caching at scale"));
                Assert.Null(Call(client, b, "writer", MethodName.Commit, TargetType.ObjectInstanceCall));

                // The reader is opened by a static call on DirectoryReader over "dir" and stored
                // on b as "reader".
                var open = new RPCCallInfo { Target = MethodName.OpenDirectoryReader, TargetType = TargetType.ObjectInstanceCall, StaticCall = true, StaticType = typeof(DirectoryReader).FullName, Overload = 1,
                    Arguments = new object[] { "reader", new SurrogateIdentifier { ObjectUID = "dir" } }, OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle) };
                var command = new ModuleCommand { moduleName = ModuleUtil.LUCENE_MODULE_NAME, targetIp = "127.0.0.2", targetPort = portB };
                command.payload.Add(CompactBinaryFormatter.ToByteBuffer(open, name));
                // Its response is not examined; NumDocs below confirms that the reader exists.
                Send(client, new Command { moduleCommand = command });
                // Both added documents are visible because the writer committed before the reader
                // was opened.
                Assert.Equal(2, Call(client, b, "reader", MethodName.NumDocs, TargetType.ObjectInstanceCall));
                Assert.Equal(true, Call(client, b, "searcher", typeof(IndexSearcher).FullName, TargetType.ObjectCreation, new SurrogateIdentifier { ObjectUID = "reader" }));
                // Only Book 1's title, "lucene in action", contains the term, so exactly one
                // document is a hit.
                var hits = (TopDocs)Call(client, b, "searcher", MethodName.Search, TargetType.ObjectInstanceCall, new TermQuery(new Term("title", "lucene")), 10);
                Assert.Equal(1, hits.TotalHits);
                // Fetches the stored document by the hit's document number, and checks its id.
                var found = (Document)Call(client, b, "searcher", MethodName.Doc, TargetType.ObjectInstanceCall, hits.ScoreDocs[0].Doc);
                Assert.Equal("1", found.Get("id"));
                // MatchAllDocsQuery counts both documents.
                Assert.Equal(2, ((TopDocs)Call(client, b, "searcher", MethodName.Search, TargetType.ObjectInstanceCall, new MatchAllDocsQuery(), 10)).TotalHits);

                // The error raised on member b comes back to the client of a as itself.
                var unknown = Assert.IsType<Alachisoft.NCache.Runtime.Exceptions.ObjectNotInitializedException>(Call(client, b, "no-such-reader", MethodName.NumDocs, TargetType.ObjectInstanceCall));
                Assert.Equal("Object with the given id is not initialized : ID no-such-reader", unknown.Message);
            }
            finally
            {
                connections.Stop();
                CacheProvider.Provider = null;
                // cacheB was created before the try block, so it is never null here.
                cacheB.Dispose();
                serverA.StopAllCaches();
            }
        }
    }
}
