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
    public class LuceneModuleClusterTests : IDisposable
    {
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-lucene-cluster-" + Guid.NewGuid().ToString("N"));

        public LuceneModuleClusterTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "modules"));
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _root);
            Directory.CreateSymbolicLink(Path.Combine(_root, "modules", ModuleUtil.LUCENE_MODULE_NAME), AppContext.BaseDirectory);
            new CachingModuleManager().RegisterCachingModule(new ExternalModuleConfiguration { ModuleName = ModuleUtil.LUCENE_MODULE_NAME, AssemblyName = "Alachisoft.NCache.LuceneCachingModule.dll", ClassName = typeof(LuceneModule).FullName });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            ServiceConfiguration.Load();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private string Config(string name, int port, int portA, int portB, string indexPath)
        {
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
        /// The map the management writes when the cache is made: dealt by the module's map generator over
        /// the management port of each node (127.0.0.1 and 127.0.0.2, each served here), beside the index.
        /// </summary>
        private void GenerateMap(string indexPath, string name, int portA, int portB)
        {
            int managementPort = Tests.Management.ManagementServiceFixture.FreePort();
            Directory.CreateDirectory(indexPath);
            Directory.CreateDirectory(Path.Combine(_root, "bin", "service"));
            File.WriteAllText(Path.Combine(_root, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings><add key=\"NCacheServer.ManagementPort\" value=\"" + managementPort + "\"/></appSettings></configuration>");
            ServiceConfiguration.Load();
            CacheServer nodeA = new CacheServer(), nodeB = new CacheServer();
            nodeA.StartManagement(System.Net.IPAddress.Parse("127.0.0.1"), managementPort);
            nodeB.StartManagement(System.Net.IPAddress.Parse("127.0.0.2"), managementPort);
            try
            {
                var config = new NewDom.CacheServerConfig { Name = name, CacheDeployment = new NewDom.CacheDeployment() };
                config.CacheSettings.CacheTopology.Topology = "partitioned-replica";
                config.CacheDeployment.Servers.NodesList.Add(new NewDom.ServerNode("127.0.0.1") { Port = portA });
                config.CacheDeployment.Servers.NodesList.Add(new NewDom.ServerNode("127.0.0.2") { Port = portB });
                Assert.True(new ModuleDistributionGenerator(config, 1000).GenerateAndPropagateMap(ClusterActivity.Startup, new ArrayList { "127.0.0.1", "127.0.0.2" }, indexPath, true));
            }
            finally
            {
                nodeA.StopManagement();
                nodeB.StopManagement();
            }
        }

        private static object Call(CachingModule module, Address destination, string objectUid, string target, TargetType type, params object[] arguments)
        {
            var call = new RPCCallInfo { ObjectUID = objectUid, Target = target, TargetType = type, Overload = 1, Arguments = arguments, OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle) };
            List<byte[]> response = module.ProcessCommand("client", new List<byte[]> { CompactBinaryFormatter.ToByteBuffer(call, "lucluster") }, destination);
            return CompactBinaryFormatter.FromByteBuffer(response[0], "lucluster");
        }

        private static void Internal(CachingModule module, string objectUid, string target, object argument, object second = null)
        {
            module.ProcessInternalCommand("client", new object[] { 1, target, objectUid, argument, second, new ModuleOperationContext() });
        }

        private static Document Book(string id, string title)
        {
            return new Document { new StringField("id", id, Field.Store.YES), new TextField("title", title, Field.Store.YES) };
        }

        [Fact]
        public void OnTwoMembers_DocumentsAddedThroughOneMemberForTheOther_AreFoundByASearchThere()
        {
            const string name = "lucluster";
            int portA = PartitionOfReplicasTests.FreePortPair(), portB;
            do portB = PartitionOfReplicasTests.FreePortPair(); while (Math.Abs(portB - portA) < 2);
            Address a = new Address("127.0.0.1", portA), b = new Address("127.0.0.2", portB);
            string pathA = Path.Combine(_root, "index-a"), pathB = Path.Combine(_root, "index-b");
            GenerateMap(pathA, name, portA, portB);
            GenerateMap(pathB, name, portA, portB);

            Caching.Cache cacheA = Caching.Cache.CreateFromConfigString(Config(name, portA, portA, portB, pathA), name);
            cacheA.Start();
            Caching.Cache cacheB = Caching.Cache.CreateFromConfigString(Config(name, portB, portA, portB, pathB), name);
            try
            {
                cacheB.Start();
                Thread.Sleep(3000);
                CachingModule moduleA = cacheA.Context.CachingModuleManager.GetModule(ModuleUtil.LUCENE_MODULE_NAME);
                CachingModule moduleB = cacheB.Context.CachingModuleManager.GetModule(ModuleUtil.LUCENE_MODULE_NAME);
                Assert.Equal(b, moduleB.CacheContext.LocalAddress);

                // The directory is opened through member a for member b: the call runs on b.
                Assert.Equal(true, Call(moduleA, b, "dir", "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, "books", null));
                var state = new LuceneStateTransferInfo { ServerObjects = new Dictionary<string, SurrogateObjectState> { { "writer", new SurrogateObjectState { IndexName = "books", InstanceType = typeof(IndexWriter).FullName } } } };
                moduleB.SetModuleState(CompactBinaryFormatter.ToByteBuffer(state, name));
                Internal(moduleB, "writer", MethodName.AddDocument, Book("1", "lucene in action"));
                Internal(moduleB, "writer", MethodName.AddDocument, Book("2", "caching at scale"));
                Assert.Null(Call(moduleA, b, "writer", MethodName.Commit, TargetType.ObjectInstanceCall));

                var open = new RPCCallInfo { Target = MethodName.OpenDirectoryReader, TargetType = TargetType.ObjectInstanceCall, StaticCall = true, StaticType = typeof(DirectoryReader).FullName, Overload = 1,
                    Arguments = new object[] { "reader", new SurrogateIdentifier { ObjectUID = "dir" } }, OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle) };
                moduleA.ProcessCommand("client", new List<byte[]> { CompactBinaryFormatter.ToByteBuffer(open, name) }, b);
                Assert.Equal(2, Call(moduleA, b, "reader", MethodName.NumDocs, TargetType.ObjectInstanceCall));
                Assert.Equal(true, Call(moduleA, b, "searcher", typeof(IndexSearcher).FullName, TargetType.ObjectCreation, new SurrogateIdentifier { ObjectUID = "reader" }));
                var hits = new TotalHitCountCollector();
                Internal(moduleB, "searcher", MethodName.Search, new TermQuery(new Term("title", "lucene")), hits);
                Assert.Equal(1, hits.TotalHits);
            }
            finally
            {
                cacheB.Dispose();
                cacheA.Dispose();
            }
        }
    }
}
