// Stand-in for the Lucene.Net fork (not served): an index's directory and writer split by cache bucket,
// and the readers opened on them, handing on to Lucene.Net 4.8's FSDirectory, IndexWriter and readers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Extensibility.Module.StateTransfer;
using Alachisoft.NCache.Extensibility.Module.StateTransfer.LoggedOperation;
using Alachisoft.NCache.Module.Lucene.RPCFramework;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Search;

namespace Lucene.Net.Store
{
    /// <summary>An index's folders: one Lucene directory per bucket, under &lt;root&gt;/&lt;index&gt;/main/&lt;index&gt;-&lt;bucket&gt;.</summary>
    public class SurrogateNCacheDirectory : SurrogateBase
    {
        private readonly string _root;
        private readonly Dictionary<int, Directory> _buckets = new Dictionary<int, Directory>();
        private readonly List<IDirectoryEventListener> _listeners = new List<IDirectoryEventListener>();

        public SurrogateNCacheDirectory(string objectUID, string path, string indexName, string instanceName, object lockFactory, CacheContext context, object dataFormatService) : base(objectUID)
        {
            _root = path;
            IndexName = indexName;
            CacheContext = context;
            DirectoryPath = System.IO.Path.Combine(indexName, context.IsStartedAsMirror ? "replica" : "main");
            // Bucket folders already on disk (kept from an earlier start, or imported) are opened with the index.
            if (System.IO.Directory.Exists(FullPath))
                foreach (string folder in System.IO.Directory.GetDirectories(FullPath, indexName + "-*"))
                    if (int.TryParse(System.IO.Path.GetFileName(folder).Substring(indexName.Length + 1), out int bucketId))
                        GetDirectory(bucketId);
        }

        public string IndexName { get; }
        public string DirectoryPath { get; }
        public CacheContext CacheContext { get; }
        public override object WrappedInstance => this;

        /// <summary>The bucket this node writes new documents to.</summary>
        public int LocalBucketId => CacheContext.CachingModule.DistributionMgr.GetBucketId(IndexName);

        public IList<int> PermanentLocalBucketIds
        {
            get { lock (_buckets) return _buckets.Keys.Union(new[] { LocalBucketId }).Except(_moving).ToList(); }
        }

        private readonly HashSet<int> _moving = new HashSet<int>();

        /// <summary>A bucket on its way to another member: it leaves this node's buckets, though its files stay until it is closed.</summary>
        public void MarkBucketToMove(int bucketId)
        {
            lock (_buckets) _moving.Add(bucketId);
        }

        /// <summary>A bucket kept here again.</summary>
        public void UnmarkBucketToMove(int bucketId)
        {
            lock (_buckets) _moving.Remove(bucketId);
        }

        /// <summary>Releases a bucket's directory.</summary>
        public void CloseBucket(int bucketId)
        {
            lock (_buckets)
            {
                if (_buckets.TryGetValue(bucketId, out Directory directory))
                {
                    directory.Dispose();
                    _buckets.Remove(bucketId);
                }
            }
        }

        public string FullPath => System.IO.Path.Combine(_root, DirectoryPath);

        public Directory GetDirectory(int bucketId)
        {
            lock (_buckets)
            {
                if (!_buckets.TryGetValue(bucketId, out Directory directory))
                {
                    directory = FSDirectory.Open(System.IO.Path.Combine(FullPath, IndexName + "-" + bucketId));
                    directory.StatusLatch.SetStatusBit(1, 0);
                    _buckets.Add(bucketId, directory);
                }
                return directory;
            }
        }

        public Directory GetAndCreateDirectory()
        {
            return GetDirectory(LocalBucketId);
        }

        public IList<Directory> GetAllDirectories()
        {
            return PermanentLocalBucketIds.Select(GetDirectory).ToList();
        }

        public void RegisterEventListener(IDirectoryEventListener listener)
        {
            lock (_listeners) _listeners.Add(listener);
        }

        [TargetMethod(MethodName.ListAll)]
        public object ListAll(object[] args)
        {
            return GetAllDirectories().SelectMany(d => d.ListAll()).ToArray();
        }

        [TargetMethod(MethodName.DeleteIndex)]
        public object DeleteIndex(object[] args)
        {
            IDirectoryEventListener[] listeners;
            lock (_listeners) listeners = _listeners.ToArray();
            foreach (var listener in listeners) listener.OnBeforeDirectoryDelete(IndexName);
            Dispose();
            if (System.IO.Directory.Exists(FullPath)) System.IO.Directory.Delete(FullPath, true);
            foreach (var listener in listeners) listener.OnAfterDirectoryDelete(IndexName);
            return null;
        }

        public override void Dispose()
        {
            lock (_buckets)
            {
                foreach (Directory directory in _buckets.Values) directory.Dispose();
                _buckets.Clear();
            }
        }
    }
}

namespace Lucene.Net.Index
{
    using Lucene.Net.Store;

    /// <summary>The fork's writer over an index's buckets: one Lucene IndexWriter per bucket directory.</summary>
    public class MultiIndexWriter : IDisposable
    {
        private readonly SurrogateNCacheDirectory _directory;
        private readonly IndexWriterConfig _config;
        private readonly Dictionary<int, IndexWriter> _writers = new Dictionary<int, IndexWriter>();

        public MultiIndexWriter(SurrogateNCacheDirectory directory, IndexWriterConfig config)
        {
            _directory = directory;
            _config = config;
        }

        public IndexWriterConfig Config => _config;

        public IndexWriter GetWriter(int bucketId, bool create)
        {
            lock (_writers)
            {
                if (!_writers.TryGetValue(bucketId, out IndexWriter writer) && create)
                {
                    writer = new IndexWriter(_directory.GetDirectory(bucketId), (IndexWriterConfig)_config.Clone());
                    _writers.Add(bucketId, writer);
                }
                return writer;
            }
        }

        public void CloseWriter(int bucketId)
        {
            lock (_writers)
            {
                if (_writers.TryGetValue(bucketId, out IndexWriter writer))
                {
                    writer.Dispose();
                    _writers.Remove(bucketId);
                }
            }
        }

        /// <summary>Near-real-time readers of the open writers, taken while none is closed or opened.</summary>
        public IndexReader[] GetReaders(bool applyAllDeletes)
        {
            lock (_writers) return _writers.Values.Select(w => (IndexReader)DirectoryReader.Open(w, applyAllDeletes)).ToArray();
        }

        public IList<IndexWriter> Writers
        {
            get { lock (_writers) return _writers.Values.ToList(); }
        }

        /// <summary>The writers of this node's buckets open again, over the files a transfer brought.</summary>
        public void InitializeAfterStateTransfer()
        {
            OpenWriters(true);
        }

        /// <summary>Opens a writer on each of this node's buckets; <paramref name="reopen"/> closes an open one first.</summary>
        internal void OpenWriters(bool reopen)
        {
            // A reader taken meanwhile sees a bucket's old writer or its new one, never none (a search found no hits).
            foreach (int bucketId in _directory.PermanentLocalBucketIds)
                lock (_writers)
                {
                    if (reopen) CloseWriter(bucketId);
                    GetWriter(bucketId, true);
                }
        }

        public void Dispose()
        {
            lock (_writers)
            {
                foreach (IndexWriter writer in _writers.Values) writer.Dispose();
                _writers.Clear();
            }
        }
    }

    /// <summary>An index's shared writer: client writes go to this node's bucket, reads see every bucket.</summary>
    public class SurrogateIndexWriter : SurrogateBase
    {
        private readonly MultiIndexWriter _writer;
        private Task _initialization = Task.CompletedTask;

        public SurrogateIndexWriter(string objectUID, SurrogateNCacheDirectory directory, IndexWriterConfig config, CacheContext context, object lockInfo, IDataFormatService dataFormatService) : base(objectUID)
        {
            SurrogateNCacheDirectory = directory;
            _writer = new MultiIndexWriter(directory, config);
        }

        public SurrogateNCacheDirectory SurrogateNCacheDirectory { get; }
        public override object WrappedInstance => _writer;

        private IndexWriter Local => _writer.GetWriter(SurrogateNCacheDirectory.LocalBucketId, true);

        /// <summary>What another member needs to open the same writer: its index and type.</summary>
        public override SurrogateObjectState GetSurrogateObjectState()
        {
            return new SurrogateObjectState { ObjectUID = ObjectUID, IndexName = SurrogateNCacheDirectory.IndexName, InstanceType = typeof(IndexWriter).FullName };
        }

        public void InitializeAsync()
        {
            _initialization = Task.Run(() => _writer.OpenWriters(false));
        }

        public bool IsInitialized(TimeSpan waitTimeout)
        {
            return _initialization.Wait(waitTimeout);
        }

        /// <summary>Calls whose client form leaves the analyzer out get the writer's analyzer appended.</summary>
        public bool NeedToAttachAnalyzer(string method, int overload)
        {
            return overload != 2 && (method == MethodName.AddDocument || method == MethodName.AddDocuments || method == MethodName.UpdateDocument || method == MethodName.UpdateDocuments);
        }

        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, Alachisoft.NCache.Common.Module.ModuleOperationContext operationContext)
        {
            SurrogateResponse response = base.InvokeMethod(method, overload, arguments, operationContext);
            response.ReplicateOperation = true;
            response.Dispose = false;
            LogForHaltedBuckets(method, overload, arguments, operationContext);
            return response;
        }

        private static readonly string[] LoggedMethods = { MethodName.AddDocument, MethodName.AddDocuments, MethodName.UpdateDocument, MethodName.DeleteDocuments, MethodName.DeleteAll, MethodName.Commit };
        private readonly Dictionary<int, LockBucketInfo> _haltedBuckets = new Dictionary<int, LockBucketInfo>();

        /// <summary>A write taken while buckets are halted for transfer is logged for each bucket it touched: adds touch this node's bucket, the rest every bucket.</summary>
        private void LogForHaltedBuckets(string method, int overload, object[] arguments, Alachisoft.NCache.Common.Module.ModuleOperationContext operationContext)
        {
            if (!LoggedMethods.Contains(method)) return;
            bool addOnly = method == MethodName.AddDocument || method == MethodName.AddDocuments;
            lock (_haltedBuckets)
            {
                foreach (LockBucketInfo info in _haltedBuckets.Values)
                {
                    if (addOnly && info.BucketId != SurrogateNCacheDirectory.LocalBucketId) continue;
                    info.GetOperationLogList.Add(new ModuleLoggedOperation { Operation = new ModuleOperation(method, overload, arguments, operationContext) });
                }
            }
        }

        /// <summary>Starts logging the writes a bucket takes, to be replayed where the bucket goes.</summary>
        public void HaltOperationForParticularBucket(LockBucketInfo info)
        {
            lock (_haltedBuckets) _haltedBuckets[info.BucketId] = info;
        }

        public void StopLoggingOperation(int bucketId)
        {
            lock (_haltedBuckets) _haltedBuckets.Remove(bucketId);
        }

        public void RemoveLockBucketInfo(int bucketId)
        {
            StopLoggingOperation(bucketId);
        }

        /// <summary>Replays a write logged on the member the bucket came from.</summary>
        public void EnqueueLoggedOperation(Operation operation)
        {
            InvokeMethod(operation.Method, operation.Overload, operation.Arguments, operation.OperationContext);
        }

        public void CommitBeforeStateTransfer(int bucketId)
        {
            _writer.GetWriter(bucketId, false)?.Commit();
        }

        public void CloseWriter(int bucketId)
        {
            _writer.CloseWriter(bucketId);
        }

        /// <summary>A bucket given up with its files: its writer and directory are closed and its folder removed.</summary>
        public void DeleteBucketData(int bucketId, string path)
        {
            _writer.CloseWriter(bucketId);
            SurrogateNCacheDirectory.CloseBucket(bucketId);
            if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true);
        }

        public void UnlockWriter(int bucketId)
        {
            SurrogateNCacheDirectory.UnmarkBucketToMove(bucketId);
        }

        private Analyzer AnalyzerOf(object[] args)
        {
            return args[args.Length - 1] as Analyzer ?? _writer.Config.Analyzer;
        }

        [TargetMethod(MethodName.AddDocument)]
        public object AddDocument(object[] args)
        {
            Local.AddDocument((IEnumerable<IIndexableField>)args[0], AnalyzerOf(args));
            return null;
        }

        [TargetMethod(MethodName.AddDocuments)]
        public object AddDocuments(object[] args)
        {
            Local.AddDocuments((IEnumerable<IEnumerable<IIndexableField>>)args[0], AnalyzerOf(args));
            return null;
        }

        [TargetMethod(MethodName.UpdateDocument)]
        public object UpdateDocument(object[] args)
        {
            foreach (IndexWriter writer in _writer.Writers) writer.DeleteDocuments((Term)args[0]);
            Local.AddDocument((IEnumerable<IIndexableField>)args[1], AnalyzerOf(args));
            return null;
        }

        /// <summary>Deletes by terms or by queries, in every bucket of this node.</summary>
        [TargetMethod(MethodName.DeleteDocuments)]
        public object DeleteDocuments(object[] args)
        {
            foreach (IndexWriter writer in _writer.Writers)
            {
                foreach (object item in args[0] as Array ?? new[] { args[0] })
                {
                    if (item is Term term) writer.DeleteDocuments(term);
                    else writer.DeleteDocuments((Query)item);
                }
            }
            return null;
        }

        [TargetMethod(MethodName.DeleteAll)]
        public object DeleteAll(object[] args)
        {
            ClearIndex();
            return null;
        }

        [TargetMethod(MethodName.Commit)]
        public object Commit(object[] args)
        {
            CommitChanges();
            return null;
        }

        [TargetMethod(MethodName.GetNumDocs)]
        public object NumDocs(object[] args)
        {
            return GetTotalNumDocs(true);
        }

        [TargetMethod(MethodName.HasUncommittedChanges)]
        public object HasUncommittedChanges(object[] args)
        {
            return _writer.Writers.Any(w => w.HasUncommittedChanges());
        }

        /// <summary>Waits for the writer to have opened every bucket of the node, so the reader sees them all.</summary>
        public IndexReader GetDirectoryReader(bool applyAllDeletes)
        {
            _initialization.Wait();
            IndexReader[] readers = _writer.GetReaders(applyAllDeletes);
            return readers.Length == 1 ? readers[0] : new MultiReader(readers);
        }

        public void ClearIndex()
        {
            foreach (IndexWriter writer in _writer.Writers) writer.DeleteAll();
        }

        public void CommitChanges()
        {
            foreach (IndexWriter writer in _writer.Writers) writer.Commit();
        }

        public void FinalizeStateTransfer()
        {
            CommitChanges();
        }

        public long GetNumDocs(int bucketId, bool includeUncommitted)
        {
            IndexWriter writer = _writer.GetWriter(bucketId, false);
            return writer == null ? 0 : includeUncommitted ? writer.NumDocs : writer.MaxDoc;
        }

        public long GetTotalNumDocs(bool includeUncommitted)
        {
            return SurrogateNCacheDirectory.PermanentLocalBucketIds.Sum(b => GetNumDocs(b, includeUncommitted));
        }
    }

    /// <summary>A write logged on a bucket under transfer, as its writer replays it.</summary>
    public class Operation
    {
        public string Method { get; set; }
        public int Overload { get; set; }
        public object[] Arguments { get; set; }
        public Alachisoft.NCache.Common.Module.ModuleOperationContext OperationContext { get; set; }
    }

    /// <summary>A client's reader over an index, or over readers it opened before.</summary>
    public class SurrogateIndexReader : SurrogateBase
    {
        public SurrogateIndexReader(string objectUID, IndexReader reader, SurrogateNCacheDirectory directory, CacheContext context, IDataFormatService dataFormatService, Type readerType) : base(objectUID)
        {
            Reader = reader;
            Directory = directory;
        }

        public IndexReader Reader { get; protected set; }
        public SurrogateNCacheDirectory Directory { get; }
        public override object WrappedInstance => Reader;
        public override bool IsRenewable => true;

        [TargetMethod(MethodName.NumDocs)]
        public object NumDocs(object[] args) => Reader.NumDocs;

        [TargetMethod(MethodName.MaxDoc)]
        public object MaxDoc(object[] args) => Reader.MaxDoc;

        [TargetMethod(MethodName.DocFreq)]
        public object DocFreq(object[] args) => Reader.DocFreq((Term)args[0]);

        [TargetMethod(MethodName.Document)]
        public object Document(object[] args) => Reader.Document((int)args[0]);

        [TargetMethod(MethodName.DisposeReader)]
        public object DisposeReader(object[] args)
        {
            Dispose();
            return null;
        }
    }

    public class SurrogateMultiReader : SurrogateIndexReader
    {
        public SurrogateMultiReader(string objectUID, List<SurrogateIndexReader> subReaders, bool useMultipleNode, CacheContext context, IDataFormatService dataFormatService, Type readerType)
            : base(objectUID, new MultiReader(subReaders.Select(r => r.Reader).ToArray(), false), subReaders.FirstOrDefault()?.Directory, context, dataFormatService, readerType)
        {
        }
    }
}

namespace Lucene.Net.Search
{
    using Lucene.Net.Facet;
    using Lucene.Net.Index;

    /// <summary>A client's searcher over one of its readers.</summary>
    public class SurrogateIndexSearcher : SurrogateBase
    {
        public SurrogateIndexSearcher(string objectUID, SurrogateIndexReader reader, CacheContext context, IDataFormatService dataFormatService, IObjectContainer container) : base(objectUID)
        {
            Reader = reader;
            Searcher = new IndexSearcher(reader.Reader);
        }

        public SurrogateIndexReader Reader { get; }
        public IndexSearcher Searcher { get; }
        public override object WrappedInstance => Searcher;
        public override bool IsRenewable => true;

        public override void Dispose() { }

        /// <summary>Search(query, n), Search(query, filter, n) or Search(query, collector); a facets collector
        /// surrogate collects into its own collector.</summary>
        [TargetMethod(MethodName.Search)]
        public object Search(object[] args)
        {
            Query query = (Query)args[0];
            object last = args.Length > 1 ? args[args.Length - 1] : null;
            if (last is SurrogateFacetsCollector facets) last = facets.NCacheFacetsCollector;
            if (last is ICollector collector)
            {
                Searcher.Search(query, args.Length > 2 ? args[1] as Filter : null, collector);
                return null;
            }
            if (args.Length > 2) return Searcher.Search(query, args[1] as Filter, (int)args[2]);
            return Searcher.Search(query, (int)args[1]);
        }

        [TargetMethod(MethodName.Doc)]
        public object Doc(object[] args) => Searcher.Doc((int)args[0]);

        [TargetMethod(MethodName.DisposeSearcher)]
        public object DisposeSearcher(object[] args) => null;
    }
}
