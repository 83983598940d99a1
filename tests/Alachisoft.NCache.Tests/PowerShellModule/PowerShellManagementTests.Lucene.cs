/*
 * Tests the Lucene import cmdlets on caches that are registered but stopped. `RegisterLuceneCache`
 * saves a partitioned-replica cache that carries the Lucene module and persists a distribution map
 * in which this node owns every bucket. `WriteBooks` builds a local index that the import splits
 * into one folder per bucket. One test then opens the imported index through the module's RPC
 * commands and searches it. Others copy an index between caches, check the percentage a source
 * node reports, and check refusals for the wrong store, an index that is too small and a folder
 * that holds no index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.LuceneCachingModule.ReplicationEngine;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Module.Lucene.RPCFramework;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Tests.Cache;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Xunit;
using Dom = Alachisoft.NCache.Config.Dom;
using FSDirectory = Lucene.Net.Store.FSDirectory;
using LuceneModule = Alachisoft.NCache.LuceneCachingModule.LuceneCachingModule;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>Import-LuceneIndex: a local index split by bucket and sent to the node, into a stopped cache's Lucene index.</summary>
    public partial class PowerShellManagementTests
    {
        /// <summary>
        /// Default cache name, shared by the tests that do not pass their own.
        /// </summary>
        private const string LuceneCache = "luceneimport";

        /// <summary>A stopped distributed-lucene cache of this node, and the module's saved map of its buckets, all of them this node's.</summary>
        private string RegisterLuceneCache(string store, int buckets, string cacheName = LuceneCache, string indexPath = null)
        {
            // Each cache its own index folder; the module's metadata folder of the process is set apart from them.
            indexPath ??= Path.Combine(_fixture.Dir, "lucene-" + Guid.NewGuid().ToString("N"));
            Lucene.LuceneMetadataFolder.Take();
            // Only the store varies between callers. The theory below uses it to check that a
            // cache whose store is not distributed-lucene is refused.
            var config = new CacheServerConfig { Name = cacheName, Store = store, CacheDeployment = new CacheDeployment() };
            config.CacheSettings.CacheTopology.Topology = "partitioned-replica";
            // The module's `IndexPath` parameter is the folder where the import puts bucket data
            // and where `DistributionMapPersister` writes the map.
            config.CacheSettings.Modules = new Dom.Modules { ExternalModules = new[] { new Dom.Module { ModuleName = ModuleUtil.LUCENE_MODULE_NAME, Parameters = new[] { new Dom.Parameter { Name = "IndexPath", ParamValue = indexPath } } } } };
            config.CacheDeployment.Servers.NodesList.Add(new ServerNode("127.0.0.1"));
            CacheConfigManager.SaveConfiguration(config, true);

            // Port 0 is part of the single node's address. The same `Address` object owns every
            // bucket and is the only key of the ownership table.
            Address node = new Address("127.0.0.1", 0);
            // Buckets 0 to buckets-1 are all marked Functional on this node, so for 4 buckets the
            // map holds ids 0, 1, 2 and 3.
            ArrayList map = new ArrayList(Enumerable.Range(0, buckets).Select(id => new HashMapBucket(node, id, BucketStatus.Functional)).ToArray());
            // The map is persisted under the index path, so the import sees all of the cache's
            // buckets as belonging to this node.
            new DistributionMapPersister(indexPath, cacheName).PersistDistributionInfo(new DistributionInfo
            {
                DistributionMaps = new DistributionMaps(map, new Hashtable { { node, map } }),
                BucketsStats = new Hashtable(),
                PartitionNodesInfo = new Hashtable { { "1", new ArrayList { new PartNodeInfo(node, "1", true) } } },
                CacheName = cacheName,
                TotalBuckets = buckets
            });
            // The returned path lets the tests find the bucket folders the import creates.
            return indexPath;
        }

        /// <summary>A local index "shelf" made with Lucene.Net: book 0 is about lucene, each carries random text of the length given.</summary>
        private string WriteBooks(int count, int textLength)
        {
            // The folder name "shelf" reappears as the index name in the cache's data/shelf/main
            // path and in the module metadata.
            string path = Path.Combine(_fixture.Dir, "shelf");
            // A fixed seed makes every run produce the same random text, so the index size is
            // repeatable.
            var random = new Random(7);
            using (var directory = FSDirectory.Open(path))
            using (var writer = new IndexWriter(directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48)) { OpenMode = OpenMode.CREATE }))
            {
                for (int i = 0; i < count; i++)
                {
                    byte[] text = new byte[textLength];
                    random.NextBytes(text);
                    // Only book 0's title contains the term "lucene", so a term search on title
                    // finds exactly one document. The random bytes are stored as Base64, which
                    // turns 6000 bytes into 8000 characters.
                    writer.AddDocument(new Document { new StringField("id", i.ToString(), Field.Store.YES), new TextField("title", i == 0 ? "lucene in action" : "caching at scale", Field.Store.YES), new StoredField("text", Convert.ToBase64String(text)) });
                }
            }
            return path;
        }

        [Fact]
        public void LuceneIndexImportedIntoAStoppedCache_IsFoundByASearchThroughTheModule()
        {
            // A cache with 4 buckets, which should yield 4 split folders.
            string indexPath = RegisterLuceneCache("distributed-lucene", 4);

            // 2000 books of 8000 Base64 characters each give about 16 million characters of stored
            // text. That keeps this index above the 10 MB floor that the theory below shows is
            // refused.
            var (output, errors) = Run("Import-LuceneIndex", ("Path", WriteBooks(2000, 6000)), ("CacheName", LuceneCache), ("Server", "127.0.0.1"));

            Assert.Equal("", errors);
            Assert.Contains("Index import to cache " + LuceneCache + " successfully.", output);
            // One "shelf-*" folder per bucket: 4 buckets give 4 folders.
            Assert.Equal(4, Directory.GetDirectories(Path.Combine(indexPath, "data", "shelf", "main"), "shelf-*").Length);

            // The module of a cache with that index path opens the index from the bucket folders it finds.
            using var cache = Caching.Cache.CreateFromConfigString(LocalCacheFixture.Config("lucenesearch"), "lucenesearch");
            cache.Start();
            var module = new LuceneModule(new CacheContext { CacheRuntimeContext = cache.Context, Config = new ModuleConfig { ModuleAssembliesPath = AppContext.BaseDirectory, Parameters = new Dictionary<string, string> { { "IndexPath", indexPath } } } });
            try
            {
                // Serializes the call under the cache name, sends it as a one-element command list
                // and deserializes the first response. Every call is given overload 1 and a
                // `WriteSingle` execution context.
                object Call(RPCCallInfo call)
                {
                    call.Overload = 1;
                    call.OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle);
                    List<byte[]> response = module.ProcessCommand("client", new List<byte[]> { CompactBinaryFormatter.ToByteBuffer(call, "lucenesearch") }, null);
                    return CompactBinaryFormatter.FromByteBuffer(response[0], "lucenesearch");
                }
                // Creates a remote `NCacheDirectory` over index "shelf" under the id "dir". Later
                // calls refer to it through a `SurrogateIdentifier` carrying that id.
                Call(new RPCCallInfo { ObjectUID = "dir", Target = "Lucene.Net.Store.NCacheDirectory", TargetType = TargetType.ObjectCreation, Arguments = new object[] { "shelf", null } });
                var state = new LuceneStateTransferInfo { ServerObjects = new Dictionary<string, SurrogateObjectState> { { "writer", new SurrogateObjectState { IndexName = "shelf", InstanceType = typeof(IndexWriter).FullName } } } };
                // Gives the module a writer state for index "shelf" before the reader is opened
                // against the directory.
                module.SetModuleState(CompactBinaryFormatter.ToByteBuffer(state, "lucenesearch"));
                // A static `DirectoryReader` open on the "dir" object. Its first argument,
                // "reader", is the id under which the result is kept.
                Call(new RPCCallInfo { Target = MethodName.OpenDirectoryReader, TargetType = TargetType.ObjectInstanceCall, StaticCall = true, StaticType = typeof(DirectoryReader).FullName, Arguments = new object[] { "reader", new SurrogateIdentifier { ObjectUID = "dir" } } });
                Call(new RPCCallInfo { ObjectUID = "searcher", Target = typeof(IndexSearcher).FullName, TargetType = TargetType.ObjectCreation, Arguments = new object[] { new SurrogateIdentifier { ObjectUID = "reader" } } });
                var hits = new TotalHitCountCollector();
                // The search runs as an internal command, and the results are counted into the
                // local `TotalHitCountCollector` passed in the argument array.
                module.ProcessInternalCommand("client", new object[] { 1, MethodName.Search, "searcher", new TermQuery(new Term("title", "lucene")), hits, new ModuleOperationContext() });

                // All 2000 books are visible through the reader, although the import spread them
                // over 4 bucket folders.
                Assert.Equal(2000, Call(new RPCCallInfo { ObjectUID = "reader", Target = MethodName.NumDocs, TargetType = TargetType.ObjectInstanceCall, Arguments = new object[0] }));
                Assert.Equal(1, hits.TotalHits);
            }
            finally
            {
                module.Dispose();
                // Runs after `Dispose`, so the module is closed before the imported index folders
                // are deleted.
                Directory.Delete(Path.Combine(indexPath, "data", "shelf"), true);
            }
        }

        [Fact]
        public void DistributedLuceneIndexIsCopiedFromOneStoppedCacheIntoAnother()
        {
            string sourcePath = RegisterLuceneCache("distributed-lucene", 4);
            // The source cache first receives the 2000-book index through the single-cache import.
            Run("Import-LuceneIndex", ("Path", WriteBooks(2000, 6000)), ("CacheName", LuceneCache), ("Server", "127.0.0.1"));
            // The target gets a fixed index folder under the fixture directory instead of a random
            // one.
            string targetPath = RegisterLuceneCache("distributed-lucene", 4, "lucenetarget", Path.Combine(_fixture.Dir, "lucene-target"));
            try
            {
                var (output, errors) = Run("Import-DistributedLuceneIndex", ("SourceCache", LuceneCache), ("TargetCache", "lucenetarget"), ("SourceCacheServer", "127.0.0.1"), ("TargetCacheServer", "127.0.0.1"));

                Assert.Equal("", errors);
                Assert.Contains("Index Imported", output);
                // Adds up the length of every file below the index's main folder, subfolders
                // included.
                long Size(string indexPath) => new DirectoryInfo(Path.Combine(indexPath, "data", "shelf", "main")).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                Assert.Equal(4, Directory.GetDirectories(Path.Combine(targetPath, "data", "shelf", "main"), "shelf-*").Length);
                // Equal totals show the copy carried every byte of the source's bucket data.
                Assert.Equal(Size(sourcePath), Size(targetPath));
                // The target's module metadata file must name the copied index.
                Assert.Contains("shelf", File.ReadAllText(Path.Combine(targetPath, "data", "modules-metadata.ncconf")));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("lucenetarget");
                Directory.Delete(Path.Combine(sourcePath, "data", "shelf"), true);
            }
        }

        [Fact]
        public void ASourceNodesPartOfASixNodeDistributedLuceneImportIsAWholePercent()
        {
            // Import-DistributedLuceneIndex waits for its nodes' parts to sum to exactly 100; sixths of 100 as floats do not.
            string sourcePath = RegisterLuceneCache("distributed-lucene", 4);
            CacheServerConfig config = CacheConfigManager.GetConfiguredCache(LuceneCache);
            // Adds five more servers to the saved configuration, for six nodes in all.
            for (int i = 2; i <= 6; i++) config.CacheDeployment.Servers.NodesList.Add(new ServerNode("127.0.0." + i));
            CacheConfigManager.SaveConfiguration(config, true);
            var node = new CacheServer();
            string indexPath = Path.Combine(sourcePath, "data");

            // An empty bucket dictionary is passed in for the push.
            node.DataPusher(indexPath, "partitioned-replica", new Dictionary<string, List<int>>(), LuceneCache, "127.0.0.1", false);

            // 100 / 6 is about 16.67, and the node reports it as the whole number 17.
            Assert.Equal(17f, node.GetIndexTransferredPercentageOrDeleteClient(indexPath, false));
            node.GetIndexTransferredPercentageOrDeleteClient(indexPath, true);
        }

        [Theory]
        [InlineData("distributed-cache", "Specified Cache store is not distributed lucene")]
        [InlineData("distributed-lucene", "Specified index is too short to split. The index size must be greater than 10 MB.")]
        public void LuceneIndexImportIsRefused_IntoACacheOfAnotherStore_OrForAnIndexUnder10MB(string store, string error)
        {
            // The theory runs this once per store. The distributed-cache row must fail on the
            // store check, and the distributed-lucene row on the size check.
            RegisterLuceneCache(store, 4);

            // 10 books of 100 random bytes make an index far below 10 MB.
            var (_, errors) = Run("Import-LuceneIndex", ("Path", WriteBooks(10, 100)), ("CacheName", LuceneCache), ("Server", "127.0.0.1"));

            Assert.Contains(error, errors);
        }

        [Fact]
        public void LuceneIndexImportOfAFolderWithoutAnIndexEndsWithTheSplittersError()
        {
            RegisterLuceneCache("distributed-lucene", 4);
            string path = Directory.CreateDirectory(Path.Combine(_fixture.Dir, "noindex")).FullName;
            // 11 MB of zero bytes gets past the 10 MB size check even though the folder holds no
            // Lucene index.
            File.WriteAllBytes(Path.Combine(path, "books.dat"), new byte[11 * 1024 * 1024]);

            // Running the import as a task with a one-minute wait turns a hang into a failed
            // assertion instead of a blocked test run.
            var import = Task.Run(() => Run("Import-LuceneIndex", ("Path", path), ("CacheName", LuceneCache), ("Server", "127.0.0.1")));

            Assert.True(import.Wait(TimeSpan.FromMinutes(1)));
            // The splitter's usage text must appear among the errors, and no success text in the
            // output.
            Assert.Contains("Usage: MultiPassIndexSplitter", import.Result.Errors);
            Assert.DoesNotContain("successfully", import.Result.Output);
        }
    }
}
