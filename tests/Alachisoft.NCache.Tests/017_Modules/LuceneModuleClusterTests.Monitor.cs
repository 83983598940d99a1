using System;
using System.IO;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Module.Lucene.RPCFramework;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Cluster;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Xunit;

namespace Alachisoft.NCache.Tests.Modules
{
    public partial class LuceneModuleClusterTests
    {
        /// <summary>
        /// The monitor's Lucene index-size counter of a member grows once a client has written and
        /// committed documents there (the module reloads its counters after calls).
        /// </summary>
        [Fact]
        public void IndexSizeTheMonitorReadsGrowsAfterAClientCommitsDocuments()
        {
            const string name = "lucluster";
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            Address a = new Address("127.0.0.1", portA);
            string pathA = Path.Combine(_root, "index-a"), pathB = Path.Combine(_root, "index-b");
            GenerateMap(pathA, name, portA, portB);
            GenerateMap(pathB, name, portA, portB);
            string configA = Path.Combine(_root, "config-a.ncconf");
            File.WriteAllText(configA, Config(name, portA, portA, portB, pathA));
            var serverA = new CacheServer();
            var connections = new ConnectionManager();
            serverA.StartCache(configA, name);
            CacheProvider.Provider = serverA;
            Caching.Cache cacheB = Caching.Cache.CreateFromConfigString(Config(name, portB, portA, portB, pathB), name);
            var monitor = new MonitorServer(serverA, IPAddress.Loopback, 0);
            try
            {
                cacheB.Start();
                Thread.Sleep(3000);
                connections.Start(IPAddress.Loopback, 0);
                using NCache.Client.Cache client = NCache.Client.CacheManager.GetCache(name, new NCache.Client.CacheConnectionOptions { ServerList = new System.Collections.Generic.List<NCache.Client.ServerInfo> { new NCache.Client.ServerInfo("127.0.0.1", connections.Port) } });
                Call(client, a, "dir", "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, "books", null);
                Call(client, a, "writer", typeof(IndexWriter).FullName, TargetType.ObjectCreation,
                    new SurrogateIdentifier { ObjectUID = "dir" }, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48)));
                for (int i = 0; i < 20; i++)
                    Call(client, a, "writer", MethodName.AddDocument, TargetType.ObjectInstanceCall, Book(i.ToString(), "lucene in action, part " + i));
                Call(client, a, "writer", MethodName.Commit, TargetType.ObjectInstanceCall);

                double size = 0;
                for (int i = 0; i < 30 && size == 0; i++)
                {
                    Thread.Sleep(500);
                    size = monitor.GetCounterValue("Index Size", "NCache Lucene", name, false);
                }
                Assert.True(size > 0, "the index size stayed 0");
            }
            finally
            {
                monitor.Dispose();
                connections.Stop();
                CacheProvider.Provider = null;
                cacheB.Dispose();
                serverA.StopAllCaches();
            }
        }
    }
}
