/*
 * Checks that when a second member joins a partition-of-replicas cache running the Lucene module,
 * it takes over the index files of the buckets the new map deals to it. Member a first runs alone
 * with a one-node map and writes two indexes, picked by bucket parity so that one moves to b and
 * one stays. The map for the join is then written beside both index paths, b starts in-process,
 * and the test polls until b owns the moved bucket as Functional. Search then builds a fresh
 * directory, reader and searcher at a chosen member for each look, starting over when a transfer
 * step has disposed them. Cleanup runs in a fixed order in the finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IDistributionManager = Alachisoft.NCache.Caching.Topologies.Clustered.IDistributionManager;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Lucene.Common.Server;
using Alachisoft.NCache.Management.StateTransfer;
using Alachisoft.NCache.Module.Lucene.RPCFramework;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Cluster;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Xunit;
using Command = Alachisoft.NCache.Common.Protobuf.Command;
using ModuleCommand = Alachisoft.NCache.Common.Protobuf.ModuleCommand;
using ExecutionContext = Alachisoft.NCache.Common.Module.ExecutionContext;

namespace Alachisoft.NCache.Tests.Modules
{
    public partial class LuceneModuleClusterTests
    {
        /// <summary>Opens a new reader and searcher over the index at the member, as a client does for each look, and returns the hits of the term in the title.</summary>
        private static TopDocs Search(NCache.Client.Cache client, Address at, string index, string term)
        {
            // Each look gets fresh reader and searcher ids, so a retry never reuses an object that
            // a transfer step disposed.
            string look = Guid.NewGuid().ToString("N");
            // The directory id joins the index name and the member's port. For example, index
            // "books3" at port 9800 gives "dir-books39800", so each member has its own directory
            // object for the same index.
            string dir = "dir-" + index + at.Port, reader = "reader-" + look, searcher = "searcher-" + look;
            Assert.Equal(true, Call(client, at, dir, "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, index, null));
            // The reader comes from a static call on DirectoryReader, with the directory passed by
            // its id and the new reader stored under the reader id.
            var open = new RPCCallInfo { Target = MethodName.OpenDirectoryReader, TargetType = TargetType.ObjectInstanceCall, StaticCall = true, StaticType = typeof(DirectoryReader).FullName, Overload = 1,
                Arguments = new object[] { reader, new SurrogateIdentifier { ObjectUID = dir } }, OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle) };
            var command = new ModuleCommand { moduleName = ModuleUtil.LUCENE_MODULE_NAME, targetIp = at.IpAddress.ToString(), targetPort = at.Port };
            command.payload.Add(CompactBinaryFormatter.ToByteBuffer(open, "lucluster"));
            // Sent through the raw Send because the response to opening the reader is not
            // examined.
            Send(client, new Command { moduleCommand = command });
            Assert.Equal(true, Call(client, at, searcher, typeof(IndexSearcher).FullName, TargetType.ObjectCreation, new SurrogateIdentifier { ObjectUID = reader }));
            // Up to 10 hits for the term in the title field. The call returns either TopDocs or
            // the exception object the member raised.
            object found = Call(client, at, searcher, MethodName.Search, TargetType.ObjectInstanceCall, new TermQuery(new Term("title", term)), 10);
            // Each transfer step at the member disposes its readers and searchers; a client opens them again.
            return found is ViewDisposedException ? Search(client, at, index, term) : (TopDocs)found;
        }

        [Fact]
        public void AMemberThatJoins_TakesItsBucketsIndexFilesFromTheRunningMember_AndBothFindTheirShare()
        {
            const string name = "lucluster";
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            Address a = new Address("127.0.0.1", portA), b = new Address("127.0.0.2", portB);
            string pathA = Path.Combine(_root, "index-a"), pathB = Path.Combine(_root, "index-b");
            GenerateMap(pathA, name, portA, portB, generator => generator.GenerateAndPropagateMap(ClusterActivity.Startup, new ArrayList { "127.0.0.1" }, pathA, true));

            string configA = Path.Combine(_root, "config-a.ncconf");
            File.WriteAllText(configA, Config(name, portA, portA, portB, pathA));
            var serverA = new CacheServer();
            var connections = new ConnectionManager();
            serverA.StartCache(configA, name);
            // Set before the client listener starts, and cleared in the finally block once the
            // listener has stopped.
            CacheProvider.Provider = serverA;
            // Declared outside the try block, and disposed there only if it was created.
            Caching.Cache cacheB = null;
            try
            {
                // Port 0 lets the system pick a free port, which the client then reads back from
                // connections.Port.
                connections.Start(System.Net.IPAddress.Loopback, 0);
                using NCache.Client.Cache client = NCache.Client.CacheManager.GetCache(name, new NCache.Client.CacheConnectionOptions { ServerList = new List<NCache.Client.ServerInfo> { new NCache.Client.ServerInfo("127.0.0.1", connections.Port) } });

                // Member a alone writes two indexes: one whose bucket the map of the join deals to b
                // (the generator deals bucket i to the (i mod 2)-th of a, b), one whose bucket stays with a.
                IDistributionManager mapA = serverA.GetCacheInstanceIgnoreReplica(name, null, null, false, false, false, null, false).Context.CachingModuleManager.GetModule(ModuleUtil.LUCENE_MODULE_NAME).DistributionMgr;
                // The candidates are books0 to books99, enough names for both bucket parities to
                // turn up.
                string[] names = Enumerable.Range(0, 100).Select(i => "books" + i).ToArray();
                // Each name is the first candidate whose bucket id has the wanted parity. For
                // example, if books0 falls in bucket 5 and books1 in bucket 12, toB is books0 and
                // onA is books1.
                string toB = names.First(n => mapA.GetBucketId(n) % 2 == 1), onA = names.First(n => mapA.GetBucketId(n) % 2 == 0);
                foreach (string index in new[] { toB, onA })
                {
                    Assert.Equal(true, Call(client, a, "dir-" + index, "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, index, null));
                    Assert.Equal(true, Call(client, a, "writer-" + index, typeof(IndexWriter).FullName, TargetType.ObjectCreation,
                        new SurrogateIdentifier { ObjectUID = "dir-" + index }, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48))));
                    // Each title begins with the index name, so a search for that name as a term
                    // matches both documents of that index.
                    Call(client, a, "writer-" + index, MethodName.AddDocument, TargetType.ObjectInstanceCall, Book("1", index + " lucene in action"));
                    Call(client, a, "writer-" + index, MethodName.AddDocument, TargetType.ObjectInstanceCall, Book("2", index + " caching at scale"));
                    // Commit returns null, and the assertion also confirms that the commit went
                    // through before the join starts.
                    Assert.Null(Call(client, a, "writer-" + index, MethodName.Commit, TargetType.ObjectInstanceCall));
                }

                // The node is added: the management deals the map again over a and b, then b starts.
                foreach (string path in new[] { pathA, pathB })
                    GenerateMap(path, name, portA, portB, generator => generator.GenerateAndPropagateMap(ClusterActivity.Startup, "127.0.0.2", path));
                cacheB = Caching.Cache.CreateFromConfigString(Config(name, portB, portA, portB, pathB), name);
                cacheB.Start();
                IDistributionManager mapB = cacheB.Context.CachingModuleManager.GetModule(ModuleUtil.LUCENE_MODULE_NAME).DistributionMgr;
                HashMapBucket taken = null;
                // Polls up to 600 times 100 ms, 60 seconds in all, until b is the bucket's
                // permanent address and the bucket is Functional. The "?." covers the first pass,
                // before any bucket has been read.
                for (int wait = 0; wait < 600 && !(b.Equals(taken?.PermanentAddress) && taken.Status == BucketStatus.Functional); wait++, Thread.Sleep(100))
                    taken = (HashMapBucket)mapB.InstalledHashMap[mapB.GetBucketId(toB)];
                // The message names the bucket's owner and status, so a timeout shows where the
                // transfer stopped.
                Assert.True(b.Equals(taken.PermanentAddress) && taken.Status == BucketStatus.Functional, "the bucket of " + toB + " is " + taken.PermanentAddress + "/" + taken.Status);

                // b's writers open again over the files once the bucket is released to it.
                int hits = 0;
                // Allows up to 200 tries of 100 ms, 20 seconds, for b to find both documents of
                // the moved index.
                for (int wait = 0; wait < 200 && hits < 2; wait++, Thread.Sleep(100)) hits = Search(client, b, toB, toB).TotalHits;
                Assert.Equal(2, hits);
                // b finds nothing for onA because that bucket stayed with a.
                Assert.Equal(0, Search(client, b, onA, onA).TotalHits);
                // a still finds both documents of the index whose bucket stayed with it.
                Assert.Equal(2, Search(client, a, onA, onA).TotalHits);
            }
            finally
            {
                // The listener stops before the provider it serves is cleared.
                connections.Stop();
                CacheProvider.Provider = null;
                // The "?." skips disposal when the test failed before b was created.
                cacheB?.Dispose();
                serverA.StopAllCaches();
            }
        }
    }
}
