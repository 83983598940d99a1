/*
 * Runs the Lucene caching module on a started local cache, the way a client would drive it. Calls
 * go in two ways: RPCCallInfo objects serialized by the compact formatter through ProcessCommand,
 * or live Lucene objects through ProcessInternalCommand. Most tests create a directory "dir" for
 * the index "books", then install the shared writer by passing a LuceneStateTransferInfo to
 * SetModuleState. They add and commit documents, then open readers and searchers and count hits.
 * Other tests cover a local topology refusing the module, a client disconnecting, a bucket's files
 * copied in segments, and a persisted index map updated when a bucket is finalized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Extensibility.Configuration;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.LuceneCachingModule.ReplicationEngine;
using Alachisoft.NCache.Module.Lucene.RPCFramework;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Tests.Cache;
using Lucene.Net.Documents;
using Lucene.Net.Facet;
using Lucene.Net.Facet.SortedSet;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Xunit;
using LuceneModule = Alachisoft.NCache.LuceneCachingModule.LuceneCachingModule;
using DomIndex = Alachisoft.NCache.Common.Module.Dom.Index;
using IndexBucket = Alachisoft.NCache.LuceneCachingModule.IndexBucket;
using LuceneBucket = Alachisoft.NCache.LuceneCachingModule.LuceneBucket;
using LuceneServerObjectManager = Alachisoft.NCache.LuceneCachingModule.LuceneServerObjectManager;
using StateTransferManager = LuceneCachingModule.StateTransferManager;
using IndexMap = LuceneCachingModule.IndexMap;
using IndexMapPersister = LuceneCachingModule.IndexMapPersister;
using Segment = Alachisoft.NCache.LuceneCachingModule.Segment;
using SegmentTransferStatus = Alachisoft.NCache.LuceneCachingModule.SegmentTransferStatus;
using FSDirectory = Lucene.Net.Store.FSDirectory;

namespace Alachisoft.NCache.Tests.Lucene
{
    /// <summary>
    /// The Lucene caching module (003) on a cache, built as the module manager builds it: clients' calls,
    /// named by 010's method names, index documents on the node and search them. Lucene's own objects
    /// (documents, queries, collectors) travel as objects through the module's internal commands, since the
    /// served Lucene.Net types cannot be written by the compact formatter.
    /// </summary>
    [Collection("Persistence install")]
    public class LuceneCachingModuleTests : IDisposable
    {
        /// <summary>
        /// Read before the constructor overwrites the variable, so Dispose can restore it.
        /// </summary>
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-lucene-" + Guid.NewGuid().ToString("N"));
        private readonly Caching.Cache _cache;
        private readonly LuceneModule _module;

        public LuceneCachingModuleTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "data"));
            // Called before the module is built, so the per-process metadata manager settles on
            // the shared metadata folder rather than this class's _root.
            LuceneMetadataFolder.Take();
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _root);
            _cache = Caching.Cache.CreateFromConfigString(LocalCacheFixture.Config("lucenecache"), "lucenecache");
            _cache.Start();
            // IndexPath points at _root; the tests later find the index's bucket folders under
            // _root/data/books/main.
            var config = new ModuleConfig { ModuleAssembliesPath = AppContext.BaseDirectory, Parameters = new Dictionary<string, string> { { "IndexPath", _root } } };
            _module = new LuceneModule(new CacheContext { CacheRuntimeContext = _cache.Context, Config = config });
        }

        public void Dispose()
        {
            // The module is disposed before the cache whose runtime context it was built on.
            _module.Dispose();
            _cache.Dispose();
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            // An IOException while deleting is swallowed, so a file still held open does not fail
            // the test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private object Call(string objectUid, string target, TargetType type, params object[] arguments)
        {
            // Every call uses overload 1 and a write-single execution context, and is serialized
            // under the cache name "lucenecache".
            var call = new RPCCallInfo { ObjectUID = objectUid, Target = target, TargetType = type, Overload = 1, Arguments = arguments, OperationExecutionContext = new ExecutionContext(false, OperationType.WriteSingle) };
            // Only the first response buffer is read; for example, Commit yields null and NumDocs
            // yields an int.
            List<byte[]> response = _module.ProcessCommand("client", new List<byte[]> { CompactBinaryFormatter.ToByteBuffer(call, "lucenecache") }, null);
            return CompactBinaryFormatter.FromByteBuffer(response[0], "lucenecache");
        }

        private object OpenReader(string readerUid, string directoryUid = "dir")
        {
            // A static call on DirectoryReader, with the new reader's id and a SurrogateIdentifier
            // naming the directory; the reply is a SurrogateIdentifier carrying the reader id.
            var call = new RPCCallInfo { Target = MethodName.OpenDirectoryReader, TargetType = TargetType.ObjectInstanceCall, StaticCall = true, StaticType = typeof(DirectoryReader).FullName, Overload = 1,
                Arguments = new object[] { readerUid, new SurrogateIdentifier { ObjectUID = directoryUid } } };
            List<byte[]> response = _module.ProcessCommand("client", new List<byte[]> { CompactBinaryFormatter.ToByteBuffer(call, "lucenecache") }, null);
            return CompactBinaryFormatter.FromByteBuffer(response[0], "lucenecache");
        }

        private void Internal(string objectUid, string target, object argument, object second = null)
        {
            // The array holds 1, the method name, the object id, the argument, an optional second
            // argument and an operation context. The arguments are passed as objects, not
            // serialized.
            _module.ProcessInternalCommand("client", new object[] { 1, target, objectUid, argument, second, new ModuleOperationContext() });
        }

        private int Hits(string searcherUid, Query query)
        {
            // The collector goes in by reference as the second argument, so after the search its
            // TotalHits holds the count, e.g. 1 for title "lucene".
            var collector = new TotalHitCountCollector();
            Internal(searcherUid, MethodName.Search, query, collector);
            return collector.TotalHits;
        }

        private static Query InCategory(string category)
        {
            // Drills down on the "category" dimension that Book fills with a
            // SortedSetDocValuesFacetField.
            var query = new DrillDownQuery(new FacetsConfig());
            query.Add("category", category);
            return query;
        }

        private static Document Book(string id, string title, string category)
        {
            var doc = new Document { new StringField("id", id, Field.Store.YES), new TextField("title", title, Field.Store.YES), new SortedSetDocValuesFacetField("category", category) };
            // FacetsConfig.Build turns the facet field into the fields the drill-down query
            // searches.
            return new FacetsConfig().Build(doc);
        }

        [Fact]
        public void DocumentsAddedAndCommitted_AreFoundByTermAndFacet_AndADeleteIsSeen()
        {
            // Creates the directory for index "books" under the client id "dir"; the call answers
            // true.
            Assert.Equal(true, Call("dir", "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, "books", null));
            // A writer's config cannot travel, so the index's shared writer is taken up the way a joining
            // member takes it: from the module's state.
            var state = new LuceneStateTransferInfo { ServerObjects = new Dictionary<string, SurrogateObjectState> { { "writer", new SurrogateObjectState { IndexName = "books", InstanceType = typeof(IndexWriter).FullName } } } };
            // Registers the index's writer under id "writer"; the AddDocument and Commit calls
            // that follow address it by that id.
            _module.SetModuleState(CompactBinaryFormatter.ToByteBuffer(state, "lucenecache"));

            Internal("writer", MethodName.AddDocument, Book("1", "lucene in action", "books"));
            Internal("writer", MethodName.AddDocument, Book("2", "caching at scale", "articles"));
            // Commit answers null; the reader opened after it sees both documents.
            Assert.Null(Call("writer", MethodName.Commit, TargetType.ObjectInstanceCall));

            var reader = (SurrogateIdentifier)OpenReader("reader");
            Assert.Equal("reader", reader.ObjectUID);
            Assert.Equal(2, Call("reader", MethodName.NumDocs, TargetType.ObjectInstanceCall));
            // The searcher is built from the reader's SurrogateIdentifier, as returned by
            // OpenReader.
            Assert.Equal(true, Call("searcher", typeof(IndexSearcher).FullName, TargetType.ObjectCreation, reader));
            Assert.Equal(1, Hits("searcher", new TermQuery(new Term("title", "lucene"))));
            // Only book 2 is in "articles".
            Assert.Equal(1, Hits("searcher", InCategory("articles")));

            // Deletes book 2 by its id term. The existing reader is not reused; a second reader
            // and searcher opened after the commit are what see the delete.
            Internal("writer", MethodName.DeleteDocuments, new Term("id", "2"));
            Call("writer", MethodName.Commit, TargetType.ObjectInstanceCall);
            OpenReader("reader2");
            Call("searcher2", typeof(IndexSearcher).FullName, TargetType.ObjectCreation, new SurrogateIdentifier { ObjectUID = "reader2" });
            Assert.Equal(1, Call("reader2", MethodName.NumDocs, TargetType.ObjectInstanceCall));
            // After the delete no document is in "articles", while book 1 still matches title
            // "lucene".
            Assert.Equal(0, Hits("searcher2", InCategory("articles")));
            Assert.Equal(1, Hits("searcher2", new TermQuery(new Term("title", "lucene"))));
        }

        [Fact]
        public void ConfiguredOnALocalCache_TheModuleLoadsFromItsFolderButRefusesTheTopology()
        {
            // The module is registered under its well-known name, and its folder under
            // _root/modules is a symbolic link to the test output, which holds the module
            // assembly.
            string name = ModuleUtil.LUCENE_MODULE_NAME;
            Directory.CreateDirectory(Path.Combine(_root, "modules"));
            string folder = Path.Combine(_root, "modules", name);
            if (!Directory.Exists(folder))
                Directory.CreateSymbolicLink(folder, AppContext.BaseDirectory);
            new CachingModuleManager().RegisterCachingModule(new ExternalModuleConfiguration { ModuleName = name, AssemblyName = "Alachisoft.NCache.LuceneCachingModule.dll", ClassName = typeof(LuceneModule).FullName });
            // A modules section with IndexPath is inserted just before </cache-settings> in the
            // local cache's config.
            string modules = "<modules><module name=\"" + name + "\" enable=\"True\"><parameter name=\"IndexPath\" value=\"" + _root + "\"/></module></modules>";

            // Starting the local cache with the module enabled must throw ConfigurationException
            // rather than run the module.
            var e = Assert.Throws<ConfigurationException>(() => Caching.Cache.CreateFromConfigString(LocalCacheFixture.Config("lucenelocal").Replace("</cache-settings>", modules + "</cache-settings>"), "lucenelocal").Start());
            Assert.Contains("does not support Local Topology", e.Message);
        }

        [Fact]
        public void AClientsDeath_ReleasesItsReadersButNotTheIndexsSharedWriter()
        {
            Call("dir", "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, "books", null);
            var state = new LuceneStateTransferInfo { ServerObjects = new Dictionary<string, SurrogateObjectState> { { "writer", new SurrogateObjectState { IndexName = "books", InstanceType = typeof(IndexWriter).FullName } } } };
            _module.SetModuleState(CompactBinaryFormatter.ToByteBuffer(state, "lucenecache"));
            OpenReader("reader");

            // All calls in these tests are made as "client", so this drops everything that client
            // opened.
            _module.OnClientDisConnected("client");

            // A Dispose of an object the server no longer holds answers with the object's id.
            Assert.Equal("reader", Call("reader", MethodName.DisposeReader, TargetType.ObjectInstanceCall));
            // The writer still accepts documents after the disconnect, because it belongs to the
            // index rather than the client.
            Internal("writer", MethodName.AddDocument, Book("3", "still writable", "books"));
            Assert.Null(Call("writer", MethodName.Commit, TargetType.ObjectInstanceCall));
            // The client's name for the directory is gone; the index keeps it under its own.
            OpenReader("reader2", "SurrogateNCacheDirectory.books");
            // Only book 3 was added in this test, so a reader over the index's own directory
            // counts 1.
            Assert.Equal(1, Call("reader2", MethodName.NumDocs, TargetType.ObjectInstanceCall));
        }

        [Fact]
        public void ABucketsIndexFiles_SentInSegmentsAndWrittenElsewhere_SearchTheSame()
        {
            Call("dir", "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, "books", null);
            var state = new LuceneStateTransferInfo { ServerObjects = new Dictionary<string, SurrogateObjectState> { { "writer", new SurrogateObjectState { IndexName = "books", InstanceType = typeof(IndexWriter).FullName } } } };
            _module.SetModuleState(CompactBinaryFormatter.ToByteBuffer(state, "lucenecache"));
            Internal("writer", MethodName.AddDocument, Book("1", "lucene in action", "books"));
            Internal("writer", MethodName.AddDocument, Book("2", "caching at scale", "articles"));
            Call("writer", MethodName.Commit, TargetType.ObjectInstanceCall);

            // The bucket's files as the module packs them for the member that takes the bucket over, in chunks
            // smaller than the files, written where that member keeps its index.
            string id = Path.GetFileName(Directory.GetDirectories(Path.Combine(_root, "data", "books", "main"), "books-*").Single());
            // The bucket id is parsed from the folder name's suffix: "books-12" gives 12.
            var bucket = new IndexBucket(id, Path.Combine(_root, "data"), new DomIndex { Name = "books", Path = Path.Combine("books", "main") }, 256, int.Parse(id.Substring("books-".Length)));
            bucket.Prepare(false);
            string target = Path.Combine(_root, "received", id);
            Directory.CreateDirectory(target);
            Segment segment;
            // Fetches files until GetIndexFile returns null or a segment reports Transfered; each
            // file is written under its own name in the target folder.
            while ((segment = bucket.GetIndexFile()) != null && segment.SegmentTransferStatus != SegmentTransferStatus.Transfered)
            {
                using var file = new FileStream(Path.Combine(target, segment.FileName), FileMode.Create);
                Chunck chunk;
                do
                {
                    // The bytes already written are passed as the offset, so each call returns the
                    // next chunk of that file, keyed by its name, until a chunk is null or
                    // FullyTransfered.
                    chunk = (Chunck)segment.TransferSegment("books", file.Length, null).data[segment.FileName];
                    if (chunk != null)
                        file.Write(chunk.Data, 0, chunk.Data.Length);
                } while (chunk != null && !chunk.FullyTransfered);
            }
            // The bucket is disposed before plain Lucene opens the copied files.
            bucket.Dispose();

            // The copy is opened with FSDirectory, outside the module, and must show the same two
            // documents and the same hits as the original.
            using (var directory = FSDirectory.Open(target))
            using (var reader = DirectoryReader.Open(directory))
            {
                var searcher = new IndexSearcher(reader);
                Assert.Equal(2, reader.NumDocs);
                Assert.Equal(1, searcher.Search(new TermQuery(new Term("title", "lucene")), 10).TotalHits);
                Assert.Equal(1, searcher.Search(InCategory("articles"), 10).TotalHits);
            }
            // Removes the copy here; Dispose later deletes the rest of _root.
            Directory.Delete(Path.Combine(_root, "received"), true);
        }

        [Fact]
        public void ABucketFinalizedAfterItsIndexMapsLoad_PersistsTheLoadedMapWithTheBucketsStatus()
        {
            Call("dir", "Lucene.Net.Store.NCacheDirectory", TargetType.ObjectCreation, "books", null);
            var state = new LuceneStateTransferInfo { ServerObjects = new Dictionary<string, SurrogateObjectState> { { "writer", new SurrogateObjectState { IndexName = "books", InstanceType = typeof(IndexWriter).FullName } } } };
            _module.SetModuleState(CompactBinaryFormatter.ToByteBuffer(state, "lucenecache"));
            Internal("writer", MethodName.AddDocument, Book("1", "lucene in action", "books"));
            Call("writer", MethodName.Commit, TargetType.ObjectInstanceCall);
            string id = Path.GetFileName(Directory.GetDirectories(Path.Combine(_root, "data", "books", "main"), "books-*").Single());
            int bucketId = int.Parse(id.Substring("books-".Length));
            // The object manager is a private field, reached through reflection to get the cache
            // context and the metadata manager.
            var objects = (LuceneServerObjectManager)typeof(LuceneModule).GetField("_objectManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_module);
            string data = Path.Combine(_root, "data");
            var owner = new Address("127.0.0.1", 7800);

            // Covers buckets 0 through bucketId, so bucketId 3 gives 4 entries, all UnderStateTxfr
            // and owned by 7800; indexing the map at bucketId is therefore in range.
            var hashMap = new ArrayList(Enumerable.Range(0, bucketId + 1).Select(i => new HashMapBucket(owner, i, BucketStatus.UnderStateTxfr)).ToArray());
            // The index name plus the config's id, used both as the persister's name and as the
            // map's index name.
            string key = "books" + objects.CacheContext.CacheConfig.ConfigID;
            // The map an earlier call of the transfer persisted, which this call loads, updates and persists again.
            new IndexMapPersister(objects.MetaDataMgr.IndexPath, key).PersistIndexMap(new IndexMap(key, 1) { MapId = "earlier", InstalledHashMap = hashMap });
            try
            {
                var bucket = new LuceneBucket(new StateTransferManager(objects, _cache.Context.NCacheLog, data, owner, false), bucketId, objects, _cache.Context.NCacheLog, data);
                bucket.LoadHashMap(hashMap);
                bucket.LoadIndexesMap();
                // The order is needed: the hash map, then the persisted index map, then finalizing
                // the IndexBucket that CurrentBucket holds under the folder's id.
                bucket.FinalizeBucketForIndex((IndexBucket)bucket.CurrentBucket[id]);
                bucket.Dispose();

                IndexMap map = new IndexMapPersister(objects.MetaDataMgr.IndexPath, key).LaodIndexMap();
                // The earlier MapId shows the loaded map was updated and persisted again, not
                // replaced. The bucket's status has moved from UnderStateTxfr to Functional.
                Assert.Equal("earlier", map.MapId);
                Assert.Equal(BucketStatus.Functional, ((HashMapBucket)map.InstalledHashMap[bucketId]).Status);
            }
            finally
            {
                // The map sits in the shared metadata folder, outside _root, so Dispose would not
                // remove it.
                File.Delete(Path.Combine(objects.MetaDataMgr.IndexPath, key + ".modulemap"));
            }
        }
    }

    /// <summary>
    /// The module keeps its index metadata in one manager per process, in the folder of the first index path any
    /// module is given (ModuleMetaDataManager.GetInstance). Each test class that starts the module gives it this
    /// folder first: one no class keeps an index in or removes, so each class's index folder is its own.
    /// </summary>
    internal static class LuceneMetadataFolder
    {
        /// <summary>
        /// One folder per process; every test class that calls Take gets the same one.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "nc-lucene-metadata-" + Guid.NewGuid().ToString("N"));

        internal static void Take()
        {
            Directory.CreateDirectory(Folder);
            Alachisoft.NCache.Common.Module.Dom.ModuleMetaDataManager.GetInstance(Folder);
        }
    }
}
