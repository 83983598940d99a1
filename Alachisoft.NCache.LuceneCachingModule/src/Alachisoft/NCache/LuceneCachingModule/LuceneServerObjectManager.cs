/*
 * Keeps the server-side registry of Lucene surrogate objects that clients create remotely, keyed
 * by object UID, and builds each surrogate from the requested type name and the constructor
 * arguments the client sends. CreateInstance, AddInstance and GetInstance share the _instances
 * map, and a separate map records which UIDs each client created so that HandleClientDeath can
 * dispose and unregister them. Directories, index writers and taxonomy writers come from
 * IndexManager and are shared per index, so they are unregistered but not disposed when a client
 * goes. GetStateInfo snapshots registered objects and writer analyzers for state transfer. The
 * bucket and state-transfer hooks walk every managed index and act on its writer.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Module.Dom;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Lucene.Common.Server;
using Alachisoft.NCache.LuceneCachingModule.ReplicationEngine;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;
using Lucene.Net;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Facet;
using Lucene.Net.Facet.Range;
using Lucene.Net.Facet.SortedSet;
using Lucene.Net.Facet.Taxonomy;
using Lucene.Net.Facet.Taxonomy.Directory;
using Lucene.Net.Facet.Taxonomy.WriterCache;
using Lucene.Net.Index;
using Lucene.Net.Queries.Function;
using Lucene.Net.Queries.Function.ValueSources;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace Alachisoft.NCache.LuceneCachingModule
{
    public class LuceneServerObjectManager : AbstractObjectManager, Module.Lucene.RPCFramework.IObjectContainer
    {
        /// <summary>
        /// Static, so every instance of this manager shares one data format service; it is handed
        /// to each new searcher, reader and multi-reader surrogate.
        /// </summary>
        private static IDataFormatService _dataFormatService = null;
        public static IDataFormatService DataFormatService
        {
            get => _dataFormatService;
            set => _dataFormatService = value;
        }

        /// <summary>
        /// Registry of live surrogates. Keys compare case-insensitively, so "Idx1" and "idx1" are
        /// the same entry.
        /// </summary>
        IDictionary<string, ServerSurrogateObject> _instances =
            new ConcurrentDictionary<string, ServerSurrogateObject>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Analyzer taken from the IndexWriterConfig of each writer creation, keyed by the UID the
        /// client requested; GetStateInfo reads it back when it snapshots writer state.
        /// </summary>
        IDictionary<string, Analyzer> _analyzers =
            new ConcurrentDictionary<string, Analyzer>(StringComparer.InvariantCultureIgnoreCase);

        private IndexManager _indexManager;

        Module.Lucene.Helper.DistributedToActualBinder binder = new Module.Lucene.Helper.DistributedToActualBinder();

        /// <summary>
        /// Dispose walks this map and disposes each taxonomy writer held in it.
        /// </summary>
        IDictionary<string, SurrogateDirectoryTaxonomyWriter> _taxoWriters =
            new ConcurrentDictionary<string, SurrogateDirectoryTaxonomyWriter>();

        private CacheContext _cacheContext;

        public CacheContext CacheContext
        {
            get => _cacheContext;
            set => _cacheContext = value;
        }
        public ModuleMetaDataManager MetaDataMgr { get => _indexManager.MetaDataManager; }

        internal IndexManager IndexMgr
        {
            get => _indexManager;
        }

        /// <summary>
        /// Maps a client ID to the UIDs it created, in creation order. It uses the default
        /// case-sensitive comparer, unlike _instances, and a UID added twice is listed twice.
        /// </summary>
        IDictionary<string, List<string>> _clientObjects;

        /// <summary>
        /// The IndexManager is given this manager, so the index manager and the object registry are
        /// built together and live together.
        /// </summary>
        public LuceneServerObjectManager(CacheContext cacheConext)
        {
           
            _cacheContext = cacheConext;
            _indexManager = new IndexManager(cacheConext,this);
            _clientObjects = new ConcurrentDictionary<string, List<string>>();
        }

        /// <summary>
        /// Returns the registered surrogate when the UID is already known, so a repeated create
        /// call does not build a second object. The instanceType checks are independent ifs rather
        /// than an else chain. An unmatched type leaves response null, and a null response is
        /// neither recorded for the client nor registered under the UID.
        /// </summary>
        public override ServerSurrogateObject CreateInstance(string clientID, string objectUid, string instanceType, object[] constructorArguments, byte[] callBytes = null)
        {
            if (_instances.ContainsKey(objectUid))
            {
                return _instances[objectUid];
            }
            ServerSurrogateObject response = null;
            // Matched with Contains rather than Equals, so any type name that contains this text
            // takes the directory path.
            if (instanceType.Contains("NCacheDirectory"))
            {
                string indexName = constructorArguments[0] as string;
                Analyzer analyzer = null;
                // A second argument that is not an Analyzer becomes null after the as-cast, the
                // same as passing no analyzer.
                if (constructorArguments[1] != null)
                {
                    analyzer = constructorArguments[1] as Analyzer;
                }
                // The directory branch passes true as the third GetIndex argument, while the
                // writer and taxonomy-reader branches pass false. The directory is registered
                // under its own ObjectUID here and again under the requested UID by the final
                // block.
                Index index = _indexManager.GetIndex(indexName, analyzer, true, _cacheContext.IsStartedAsMirror);
                AddInstance(index.Directory.ObjectUID, index.Directory);
                response = index.Directory;
            }

            if (instanceType.Equals(typeof(IndexWriter).FullName))
            {
                SurrogateNCacheDirectory surrogateNCacheDirectory = constructorArguments[0] as SurrogateNCacheDirectory;
                IndexWriterConfig indexWriterConfig = constructorArguments[1] as IndexWriterConfig;

                if (surrogateNCacheDirectory == null)
                {
                    throw new Exception("NCacheDirectory not initilized.");
                }
                // When no index exists for the directory's name, response stays null, so nothing
                // is registered and the caller receives null.
                Index index = _indexManager.GetIndex(surrogateNCacheDirectory.IndexName, null, false, _cacheContext.IsStartedAsMirror);

                if (index != null)
                {
                    AddInstance(index.Writer.ObjectUID, index.Writer);
                    response = index.Writer;
                    // The analyzer is stored under the UID the client asked for, not under the
                    // writer's own ObjectUID. GetStateInfo looks analyzers up by registry key, so
                    // only the entry under the requested UID finds it.
                    AddWriterAnalyzer(objectUid, indexWriterConfig.Analyzer);

                }
            }

            // The searcher wraps a reader surrogate that the client must already hold; a missing
            // or wrong-typed first argument throws before anything is registered.
            if (instanceType.Equals(typeof(IndexSearcher).FullName))
            {
                SurrogateIndexReader reader = constructorArguments[0] as SurrogateIndexReader;
                if (reader == null)
                    throw new Exception("Reader is not initialized");
                response = new SurrogateIndexSearcher(objectUid, reader, _cacheContext, _dataFormatService, this);
               }

            if (instanceType.Equals(typeof(DirectoryTaxonomyWriter).FullName))
            {
                SurrogateNCacheDirectory surrogateNCacheDirectory = constructorArguments[0] as SurrogateNCacheDirectory;
                OpenMode mode = OpenMode.CREATE_OR_APPEND;
                ITaxonomyWriterCache cache = DirectoryTaxonomyWriter.DefaultTaxonomyWriterCache();
                // Mode and cache are optional trailing arguments. For example, { dir } keeps
                // CREATE_OR_APPEND and the default cache, and { dir, null, cache } changes only
                // the cache.
                if (constructorArguments.Length > 1 && constructorArguments[1] != null)
                {
                    mode = (OpenMode)constructorArguments[1];
                }
                if (constructorArguments.Length > 2 && constructorArguments[2] != null)
                {
                    cache = (ITaxonomyWriterCache)constructorArguments[2];
                }
                // CreateDirectoryTaxonomyWriter returns the index's existing taxonomy writer when
                // there is one, so mode and cache only take effect the first time a writer is
                // built for that index.
                response = CreateDirectoryTaxonomyWriter(surrogateNCacheDirectory.IndexName, mode, cache);

            }

            if (instanceType.Equals(typeof(FacetsConfig).FullName))
            {
                response = CreateFacetConfig(objectUid, null);
            }

            // The first argument is either a taxonomy writer surrogate or a directory surrogate.
            // Only in the directory case is the index writer for that directory looked up and
            // passed along.
            if (instanceType.Equals(typeof(DirectoryTaxonomyReader).FullName))
            {
                SurrogateNCacheDirectory surrogateNCacheDirectory = null;
                SurrogateDirectoryTaxonomyWriter surrogateDirectoryTaxonomyWriter = constructorArguments[0] as SurrogateDirectoryTaxonomyWriter;
                if (surrogateDirectoryTaxonomyWriter == null)
                    surrogateNCacheDirectory = constructorArguments[0] as SurrogateNCacheDirectory;
                SurrogateIndexWriter surrogateIndexWriter = null;
                // With a directory argument, an index missing from IndexManager makes GetIndex
                // return null, and reading Writer from it throws.
                if (surrogateNCacheDirectory != null)
                    surrogateIndexWriter = this._indexManager.GetIndex(surrogateNCacheDirectory.IndexName, null, false, _cacheContext.IsStartedAsMirror).Writer;
                response = SurroagateDirectoryTaxonomyReader.CreateDirectoryTaxonomyReader(objectUid, surrogateNCacheDirectory, surrogateDirectoryTaxonomyWriter, callBytes, surrogateIndexWriter, this);
            }
            if (instanceType.Equals(typeof(FacetsCollector).FullName))
            {
                bool keepscores = (bool)constructorArguments[0];
                response = CreateFacetCollector(objectUid, keepscores, callBytes);

            }
            // All of these facet types go through CreateFacetsInstance, which reads each type's
            // own argument layout.
            if (instanceType.Equals(typeof(FastTaxonomyFacetCounts).FullName) ||
                instanceType.Equals(typeof(DoubleRangeFacetCounts).FullName) ||
                instanceType.Equals(typeof(Int64RangeFacetCounts).FullName) ||
                instanceType.Equals(typeof(TaxonomyFacetSumInt32Associations).FullName) ||
                instanceType.Equals(typeof(TaxonomyFacetSumSingleAssociations).FullName) ||
                instanceType.Equals(typeof(TaxonomyFacetSumValueSource).FullName) ||
                instanceType.Equals(typeof(MultiFacets).FullName) ||
                instanceType.Equals(typeof(SortedSetDocValuesFacetCounts).FullName))
            {
                response = CreateFacetsInstance(constructorArguments, objectUid, instanceType, callBytes);
            }
            // Positions 0 to 3 are searcher, config, taxonomy reader and sorted-set state. Each is
            // an as-cast, so an argument of the wrong type reaches the surrogate as null.
            if (instanceType.Equals(typeof(DrillSideways).FullName))
            {
                SurrogateIndexSearcher searcher = constructorArguments[0] as SurrogateIndexSearcher;
                SurrogateFacetsConfig config = constructorArguments[1] as SurrogateFacetsConfig;
                SurroagateDirectoryTaxonomyReader reader = constructorArguments[2] as SurroagateDirectoryTaxonomyReader;
                SurrogateDefaultSortedSetDocValuesReaderState state = constructorArguments[3] as SurrogateDefaultSortedSetDocValuesReaderState;
                response = CreateDrillSideways(objectUid, searcher, config, reader, state, callBytes);
            }
            if (instanceType.Equals(typeof(DefaultSortedSetDocValuesReaderState).FullName))
            {
                SurrogateIndexReader reader = constructorArguments[0] as SurrogateIndexReader;
                if (reader == null)
                    throw new Exception("Reader is not initialized");
                string field = constructorArguments[1] as string;
                response = new SurrogateDefaultSortedSetDocValuesReaderState(objectUid, reader, field);

            }
            // Each sub-reader is resolved through GetInstance, so every listed UID must already be
            // registered and valid; an unknown or invalidated reader throws there.
            if (instanceType.Equals(typeof(MultiReader).FullName))
            {
                var list = constructorArguments[0] as List<SurrogateIdentifier>;
                var subReaders = new List<SurrogateIndexReader>();
                for (var index = 0; index < list.Count; index++)
                {
                    var surrogateIdentifier = list[index];
                    var subreader = GetInstance(surrogateIdentifier.ObjectUID, "CreateInstance") as SurrogateIndexReader;
                    subReaders.Add(subreader);
                }
                var useMultipleNode = (bool)constructorArguments[1];
                response = new SurrogateMultiReader(objectUid, subReaders, useMultipleNode, _cacheContext, _dataFormatService, typeof(SurrogateMultiReader));
            }

            // Ownership is recorded before registration. Because AddInstance keeps the first
            // instance for a UID, a shared writer reached again under the same UID is not
            // replaced.
            if (response != null)
            {
                AddClientObject(clientID, objectUid);
                AddInstance(objectUid, response);
            }
            return response;
        }

        /// <summary>
        /// Disposes every reader surrogate and then every searcher surrogate, flagging each invalid
        /// so that GetInstance rejects later calls other than Dispose. They stay registered.
        /// </summary>
        internal void ReleaseRenewableSurrogates()
        {
            lock (_instances)
            {
                // ToList snapshots the matching values before the loop, so enumeration does not
                // run over the live map while objects are disposed.
                foreach (var instance in _instances.Values.Where(x => x is SurrogateIndexReader).ToList())
                {
                    try
                    {
                        instance.Dispose();
                        // The flag is set only after Dispose returns. A throwing Dispose is logged
                        // and rethrown, which leaves that object and all later ones untouched.
                        instance.IsInvalid = true;
                    }
                    catch(Exception ex)
                    {
                        _cacheContext.NCacheLog.Error(String.Format("ReleaseRenewableSurrogates type: {0} UID: {1} HashCode: {2} Exception {3}", instance.GetType().Name, instance.ObjectUID, instance.GetHashCode(), ex.ToString()));
                        throw ex;
                    }
                }
                foreach (var instance in _instances.Values.Where(x => x is SurrogateIndexSearcher).ToList())
                {
                    try
                    {
                        instance.Dispose();
                        instance.IsInvalid = true;
                    }
                    catch (Exception ex)
                    {
                        _cacheContext.NCacheLog.Error(String.Format("ReleaseRenewableSurrogates type: {0} UID: {1} HashCode: {2} Exception {3}", instance.GetType().Name, instance.ObjectUID, instance.GetHashCode(), ex.ToString()));
                        throw ex;
                    }
                }
            }
        }

         /// <summary>
         /// Registers a config rebuilt from an actual FacetsConfig when its UID is not yet known.
         /// No client ownership is recorded, so HandleClientDeath never removes it.
         /// </summary>
         internal void SetModuleStateForFacetsConfig(string objectUid, FacetsConfig facetsConfig)
         {
            if (!_instances.ContainsKey(objectUid))
            {
                ServerSurrogateObject response = CreateFacetConfig(objectUid, facetsConfig);
                AddInstance(objectUid, response);
            }
        }

        /// <summary>
        /// Acts only when the index exists and the UID is unused. It then registers the index's
        /// taxonomy writer, created if needed, under the given UID with the default cache.
        /// </summary>
        internal void SetModuleStateForTaxonomy(string indexName, string objectUID, OpenMode openMode)
        {
            if (_indexManager.GetIndex(indexName, null, false, _cacheContext.IsStartedAsMirror) != null && !_instances.ContainsKey(objectUID))
            {
                SurrogateDirectoryTaxonomyWriter instance = CreateDirectoryTaxonomyWriter(indexName, openMode, DirectoryTaxonomyWriter.DefaultTaxonomyWriterCache());
                AddInstance(objectUID, instance);
            }
        }

        /// <summary>
        /// Null or empty paths throw before IndexManager is touched.
        /// </summary>
        internal void InitializeMetaData(string indexPath)
        {
            if (string.IsNullOrEmpty(indexPath))
            {
                throw new ArgumentNullException("indexPath");
            }
            _indexManager.Initialize(indexPath);
        }

        /// <summary>
        /// Reads each facet type's argument layout from constructorArguments and builds the
        /// matching surrogate. An unmatched type returns null.
        /// </summary>
        private ServerSurrogateObject CreateFacetsInstance(object[] constructorArguments, string objectUid, string instanceType, byte[] callBytes)
        {
            SurrogateFacets retVal = null;
            if (instanceType.Equals(typeof(DoubleRangeFacetCounts).FullName))
            {
                string field = (string)constructorArguments[0];
                ValueSource valueSource = constructorArguments[1] as ValueSource;
                SurrogateFacetsCollector hits = constructorArguments[2] as SurrogateFacetsCollector;
                Filter filter = constructorArguments[3] as Filter;
                DoubleRange[] doubleRanges = constructorArguments[4] as DoubleRange[];
                retVal = new SurrogateDoubleRangeFacetCounts(objectUid, field, valueSource, hits, filter, doubleRanges);
            }
            else if (instanceType.Equals(typeof(Int64RangeFacetCounts).FullName))
            {
                string field = (string)constructorArguments[0];
                ValueSource valueSource = constructorArguments[1] as ValueSource;
                // Only the Int64 range path falls back to a field source over the named field. In
                // the double range path a missing value source stays null.
                if (valueSource == null)
                {
                    valueSource = new Int64FieldSource(field);
                }
                SurrogateFacetsCollector hits = constructorArguments[2] as SurrogateFacetsCollector;
                Filter filter = constructorArguments[3] as Filter;
                Int64Range[] longRanges = constructorArguments[4] as Int64Range[];
                retVal = new SurrogateInt64RangeFacetCounts(objectUid, field, valueSource, hits, filter, longRanges);
            }
            else if (instanceType.Equals(typeof(FastTaxonomyFacetCounts).FullName))
            {
                string indexFieldName = (string)constructorArguments[0];
                SurroagateDirectoryTaxonomyReader taxoReader = (SurroagateDirectoryTaxonomyReader)constructorArguments[1];
                SurrogateFacetsConfig config = (SurrogateFacetsConfig)constructorArguments[2];
                SurrogateFacetsCollector surrogateFacetsCollector = (SurrogateFacetsCollector)constructorArguments[3];
                // The collector surrogate's inner collector is passed, and a null collector passes
                // null through the ?. access.
                retVal = new SurrogateFastTaxonomyFacetCounts(objectUid, indexFieldName, taxoReader, config, surrogateFacetsCollector?.NCacheFacetsCollector);
            }
            else if (instanceType.Equals(typeof(TaxonomyFacetSumInt32Associations).FullName))
            {
                string indexFieldName = (string)constructorArguments[0];
                SurroagateDirectoryTaxonomyReader taxoReader = (SurroagateDirectoryTaxonomyReader)constructorArguments[1];
                SurrogateFacetsConfig config = (SurrogateFacetsConfig)constructorArguments[2];
                SurrogateFacetsCollector fc = (SurrogateFacetsCollector)constructorArguments[3];
                retVal = new SurrogateTaxonomyFacetSumInt32Associations(objectUid, indexFieldName, taxoReader, config, fc);
            }
            else if (instanceType.Equals(typeof(TaxonomyFacetSumSingleAssociations).FullName))
            {
                string indexFieldName = (string)constructorArguments[0];
                SurroagateDirectoryTaxonomyReader taxoReader = (SurroagateDirectoryTaxonomyReader)constructorArguments[1];
                SurrogateFacetsConfig config = (SurrogateFacetsConfig)constructorArguments[2];
                SurrogateFacetsCollector fc = (SurrogateFacetsCollector)constructorArguments[3];
                retVal = new SurrogateTaxonomyFacetSumSingleAssociations(objectUid, indexFieldName, taxoReader, config, fc);
            }
            else if (instanceType.Equals(typeof(TaxonomyFacetSumValueSource).FullName))
            {
                // Reads positions 1 to 4; position 0 is not read for this type.
                SurroagateDirectoryTaxonomyReader taxoReader = (SurroagateDirectoryTaxonomyReader)constructorArguments[1];
                SurrogateFacetsConfig config = (SurrogateFacetsConfig)constructorArguments[2];
                SurrogateFacetsCollector fc = (SurrogateFacetsCollector)constructorArguments[3];
                ValueSource vs = (ValueSource)constructorArguments[4];
                retVal = new SurrogateTaxonomyFacetSumValueSource(objectUid, taxoReader, config, fc, vs);
            }
            else if (instanceType.Equals(typeof(SortedSetDocValuesFacetCounts).FullName))
            {
                SurrogateDefaultSortedSetDocValuesReaderState state = (SurrogateDefaultSortedSetDocValuesReaderState)constructorArguments[0];
                SurrogateFacetsCollector fc = (SurrogateFacetsCollector)constructorArguments[1];
                retVal = new SurrogateSortedSetDocValuesFacetCounts(objectUid, state, fc);
            }
            else if (instanceType.Equals(typeof(MultiFacets).FullName))
            {
                IDictionary<string, SurrogateFacets> facets = new Dictionary<string, SurrogateFacets>();
                // Each sub-facet is fetched from the registry by UID, so every entry must already
                // exist and be valid or GetInstance throws ObjectNotInitializedException or
                // ViewDisposedException.
                foreach(var facet in (Dictionary<string, SurrogateIdentifier>)constructorArguments[0])
                {
                    facets.Add(facet.Key, (SurrogateFacets)GetInstance(facet.Value.ObjectUID, "Constructor"));
                }
                SurrogateFacets defaultFacets = (SurrogateFacets)constructorArguments[1];
                retVal = new SurrogateMultiFacets(objectUid, facets, defaultFacets);
            }

            // Every facet surrogate built here receives the cache's current cluster IP map.
            if (retVal != null)
            {
                retVal.ClusterIPMap = _cacheContext.ClusterIPMap;
            }

            return retVal;
        }

        private ServerSurrogateObject CreateFacetCollector(string objectUid, bool keepScores, byte[] callBytes)
        {
            return new SurrogateFacetsCollector(objectUid,keepScores, _cacheContext);
        }

        private ServerSurrogateObject CreateDrillSideways(string objectUid, SurrogateIndexSearcher searcher, SurrogateFacetsConfig config, SurroagateDirectoryTaxonomyReader reader,
            SurrogateDefaultSortedSetDocValuesReaderState sortedstate, byte[] callBytes)
        {
            return new SurrogateDrillSideways(objectUid, searcher, config, reader, sortedstate, this);
        }

        private ServerSurrogateObject CreateFacetConfig(string objectUid, FacetsConfig config)
        {
            return new SurrogateFacetsConfig(objectUid, this._cacheContext, config);
        }

        /// <summary>
        /// Locked because the check and the Add or append must happen together. The per-client List
        /// is not thread-safe on its own.
        /// </summary>
        public void AddClientObject(string clientID, string ncacheDirObjectId)
        {
            lock (_clientObjects)
            {
                if (_clientObjects.ContainsKey(clientID))
                {
                    _clientObjects[clientID].Add(ncacheDirObjectId);
                    return;
                }

                _clientObjects.Add(clientID, new List<string> { ncacheDirObjectId });
            }
        }

        /// <summary>
        /// Takes a copy of the client's UID list and drops the client entry while holding the lock,
        /// then disposes outside it, so the slow disposal work does not block AddClientObject.
        /// </summary>
        public void HandleClientDeath(string clientID)
        {
            List<string> ncacheDirObject = null;
            lock (_clientObjects)
            {
                List<string> instances;
                if (_clientObjects.TryGetValue(clientID, out instances))
                {
                    ncacheDirObject = new List<string>(instances);
                    _clientObjects.Remove(clientID);
                }
            }

            if (ncacheDirObject != null)
            {
                foreach (string ncacheDirObjectId in ncacheDirObject)
                {
                    ServerSurrogateObject surrogateObject;
                    if (_instances.TryGetValue(ncacheDirObjectId, out surrogateObject))
                    {
                        // Directories, index writers and taxonomy writers are shared per index
                        // through IndexManager, so they are left open. Every other type is
                        // disposed.
                        if (!(surrogateObject is SurrogateNCacheDirectory))
                        {
                            if (!(surrogateObject is SurrogateIndexWriter))
                            {
                                if (!(surrogateObject is SurrogateDirectoryTaxonomyWriter))
                                {
                                    surrogateObject?.Dispose();
                                }
                            }
                        }
                    }
                    // Registry and analyzer entries are removed whether or not the object was
                    // disposed, so shared writers and directories also leave the registry here. A
                    // duplicate UID finds nothing on its second pass.
                    RemoveInstance(ncacheDirObjectId);
                    RemoveWriterAnalyzer(ncacheDirObjectId);
                }
            }
        }

        /// <summary>
        /// Disposes IndexManager first, then each taxonomy writer held in _taxoWriters.
        /// </summary>
        public void Dispose()
        {
            this._indexManager.Dispose();
            foreach (var tw in this._taxoWriters)
            {
                tw.Value?.Dispose();
            }
        }

        public void RemoveInstance(string objectId)
        {
            lock (_instances)
                _instances.Remove(objectId);
            // The reported live count is the registry size minus two, never below zero. For
            // example, 5 entries report 3, and 1 or 2 entries report 0. The same formula is used
            // in AddInstance.
            _cacheContext.ModulePerfStatsColl.IncrementLiveInstancesCount(_instances.Count <= 2 ? 0 : _instances.Count - 2);

        }
        /// <summary>
        /// Commits pending changes on every managed index's writer.
        /// </summary>
        internal void OnBucketTransferComplete()
        {
            foreach (var index in this._indexManager)
            {
                index.Writer.CommitChanges();
            }
        }
        /// <summary>
        /// Calls FinalizeStateTransfer on every managed index's writer.
        /// </summary>
        internal void OnStateTransferCompleted()
        {
            foreach (var index in this._indexManager)
            {
                index.Writer.FinalizeStateTransfer();
            }
        }
      
        /// <summary>
        /// Returns the index's existing taxonomy writer if it has one; otherwise it builds a new
        /// one over the index's directory and writer and stores it on the index.
        /// </summary>
        private SurrogateDirectoryTaxonomyWriter CreateDirectoryTaxonomyWriter(string indexName, OpenMode openMode, ITaxonomyWriterCache writerCache)
        {
            Index index = this._indexManager.GetIndex(indexName, null, false, _cacheContext.IsStartedAsMirror);
            if (index?.TaxoWriter != null)
            {
                return (index?.TaxoWriter);
            }


            // The UID is derived from the lowercased index name, so "Books" and "books" yield
            // "SurrogateDirectoryTaxonomyWriter.books".
            SurrogateDirectoryTaxonomyWriter writer = new SurrogateDirectoryTaxonomyWriter("SurrogateDirectoryTaxonomyWriter." + indexName.ToLower(), index.Directory, index.Writer, openMode, writerCache, _cacheContext);

            this._indexManager.SetTaxonomyWriter(writer, indexName, _cacheContext.IsStartedAsMirror);
          
            return writer;
        }

        #region LuceneModule Test
        public void PerformLuceneModuleTest()
        {

        }
        #endregion

        /// <summary>
        /// Builds a UID-to-state map of registered surrogates for state transfer. Searchers are
        /// left out.
        /// </summary>
        public LuceneStateTransferInfo GetStateInfo()
        {
            LuceneStateTransferInfo transferInfo = new LuceneStateTransferInfo();
            transferInfo.ServerObjects = new Dictionary<string, SurrogateObjectState>();
            try
            {
                foreach (KeyValuePair<string, ServerSurrogateObject> kvp in _instances)
                {
                    ServerSurrogateObject serverSurrogateObject = kvp.Value;

                    // The match is on the runtime type name, so any class whose name contains
                    // "Searcher" is skipped.
                    if(kvp.Value.GetType().Name.Contains("Searcher"))
                        continue;

                    SurrogateObjectState state = serverSurrogateObject.GetSurrogateObjectState();

                    // Any type whose name contains "Writer" carries its analyzer, looked up by the
                    // registry key. GetWriterAnalyzer returns null when no analyzer was recorded
                    // under that key.
                    if(kvp.Value.GetType().Name.Contains("Writer")) state.Analyzer = GetWriterAnalyzer(kvp.Key);

                    if (state != null)
                    {
                        transferInfo.ServerObjects.Add(kvp.Key, state);

                    }
                }
            }
            catch(Exception ex)
            {
                // The exception is logged with its stack trace and rethrown, so no partial map is
                // returned.
                _cacheContext.NCacheLog.Error("GetStateInfo", "Trasfer Module State Info causing "+ex.Message+" /n "+ex.StackTrace);
                throw ex;
            }

            return transferInfo;
        }

        /// <summary>
        /// Follows the same rule as HandleClientDeath, leaving shared writers and directories open.
        /// It removes the registry entry even for unknown UIDs, but leaves the client ownership
        /// list and the analyzer map untouched.
        /// </summary>
        public override void DipsoseInstance(string objectUID)
        {
            ServerSurrogateObject surrogateObject;
            if (_instances.TryGetValue(objectUID, out surrogateObject))
            {
                if ((surrogateObject != null)
                    && !(surrogateObject is SurrogateIndexWriter)
                    && !(surrogateObject is SurrogateNCacheDirectory)
                    && !(surrogateObject is SurrogateDirectoryTaxonomyWriter))
                {
                    surrogateObject.Dispose();
                }
            }
            RemoveInstance(objectUID);
        }

        /// <summary>
        /// Unknown UIDs are logged at debug level and raise ObjectNotInitializedException.
        /// </summary>
        public override ServerSurrogateObject GetInstance(string objectUid, string methodName)
        {
            lock (_instances)
            {
                if (_instances.ContainsKey(objectUid))
                {
                    ServerSurrogateObject instance = _instances[objectUid];
                    // Objects invalidated by ReleaseRenewableSurrogates still accept calls whose
                    // method name contains "Dispose", so a client can release them. Any other call
                    // raises ViewDisposedException.
                    if (instance.IsInvalid && !methodName.Contains("Dispose"))
                    {
                        throw new ViewDisposedException("The reader state has been lost.");
                    }
                    return instance;
                }
                _cacheContext.NCacheLog.Debug("LuceneObjMgr.GetInstance",
                    objectUid + " does not contain in server objects");
                throw new ObjectNotInitializedException("Object with the given id is not initialized : ID " + objectUid);
            }
        }

        public void AddInstance(string ObjectUid, ServerSurrogateObject instance)
        {
            lock (_instances)
            {
                // The first registration for a UID wins and later ones are ignored, so the live
                // count changes only on a real insert.
                if (!_instances.ContainsKey(ObjectUid))
                {
                    _instances.Add(ObjectUid, instance);
                    _cacheContext.ModulePerfStatsColl.IncrementLiveInstancesCount(_instances.Count <= 2
                        ? 0
                        : _instances.Count - 2);
                }
            }
        }

        /// <summary>
        /// Dispatches static Lucene calls by type name and method. For IndexWriter, Success is set
        /// only on a matched method; the other type branches set Success even when the method
        /// matches nothing.
        /// </summary>
        public override SurrogateResponse InvokeStaticMethod(string Method, int overload, object[] arguments, string serverInstanceType, string clientId)
        {
            SurrogateResponse response = new SurrogateResponse();
            if (serverInstanceType.Equals(typeof(IndexWriter).FullName))
            {
                switch (Method)
                {
                    case "IsLocked":
                        bool isLocked = IndexWriter.IsLocked((arguments[0] as SurrogateNCacheDirectory).GetAndCreateDirectory());
                        response.Response = isLocked;
                        response.Success = true;
                        break;
                    case "Unlock":
                        IndexWriter.Unlock((arguments[0] as SurrogateNCacheDirectory).GetAndCreateDirectory());
                        response.Success = true;
                        break;
                }
            }
            else if (serverInstanceType.Equals(typeof(DirectoryReader).FullName))
            {
                switch (Method)
                {
                    case "OpenDirectoryReader":
                        response.Response = OpenDirectoryReader(arguments, overload);
                        // The new reader is recorded against the calling client, so client death
                        // disposes it. It is flagged as a surrogate and marked for replication.
                        this.AddClientObject(clientId, ((ServerSurrogateObject)response.Response).ObjectUID);
                        response.IsSurrogateObject = true;
                        response.ReplicateOperation = true;
                        break;
                    case "ListCommits":
                        response.Response = ListCommits(arguments[0] as SurrogateNCacheDirectory);
                        break;
                    case "IndexExists":
                        response.Response = IndexExists(arguments[0] as SurrogateNCacheDirectory);
                        break;
                }
                response.Success = true;
            }
            else if (serverInstanceType.Equals(typeof(FacetsCollector).FullName))
            {
                switch (Method)
                {
                    case "FacetsCollectorSearch":
                        response.Response = SurrogateFacetsCollector.Search(arguments, overload);
                        break;
                }
                response.Success = true;
            }
            else if (serverInstanceType.Equals(typeof(DirectoryTaxonomyReader).FullName))
            {
                // The second argument is the UID for the reopened reader, and it is recorded as
                // owned by the client.
                if (Method != null && Method == "OpenIfChanged")
                {
                    response.Response = SurroagateDirectoryTaxonomyReader.OpenIfChanged(arguments[0] as SurroagateDirectoryTaxonomyReader, arguments[1] as string);
                    this.AddClientObject(clientId, arguments[1] as string);
                }
                response.Success = true;
            }
            return response;
        }

        /// <summary>
        /// Returns true if any of the surrogate's directories holds an index. For example, with
        /// three directories and an index only in the second, the result is true. The loop does not
        /// stop early.
        /// </summary>
        private bool IndexExists(SurrogateNCacheDirectory surrogateNCacheDirectory)
        {
            bool isExist = false;
            IList<Directory> dirList = surrogateNCacheDirectory.GetAllDirectories();
            for (int i = 0; i < dirList.Count; i++)
            {
                if (DirectoryReader.IndexExists(dirList[i]))
                {
                    isExist = true;
                }
            }
            return isExist;
        }

        /// <summary>
        /// Concatenates the commit lists of all the surrogate's directories, in the order
        /// GetAllDirectories returns them.
        /// </summary>
        private IList<IndexCommit> ListCommits(SurrogateNCacheDirectory surrogateNCacheDirectory)
        {
            List<IndexCommit> commits = new List<IndexCommit>();
            IList<Directory> dirList = surrogateNCacheDirectory.GetAllDirectories();
            for (int i = 0; i < dirList.Count; i++)
            {
                var dirCommits = DirectoryReader.ListCommits(dirList[i]);
                commits.AddRange(dirCommits);
            }
            return commits;
        }

        /// <summary>
        /// Argument 0 is always the new reader's UID. An overload value other than 1, 2 or 3
        /// returns null.
        /// </summary>
        private SurrogateIndexReader OpenDirectoryReader(object[] arguments, int overload)
        {
            IndexReader reader = null;
            SurrogateIndexReader surrogateIndexReader = null;
            SurrogateNCacheDirectory surrogateNCacheDirectory;
            switch (overload)
            {
                // Overload 1 prefers the reader from the index's writer. Without an index or
                // writer, or when that returns null, it falls back to a MultiReader over the local
                // bucket directories.
                case 1:
                    surrogateNCacheDirectory = arguments[1] as SurrogateNCacheDirectory;
                    Index index = _indexManager.GetIndex(surrogateNCacheDirectory.IndexName, null, true, _cacheContext.IsStartedAsMirror);
                    if (index != null)
                        reader = index?.Writer?.GetDirectoryReader(false);
                    if (reader == null)
                        reader = GetIndexReaders(surrogateNCacheDirectory);
                    surrogateIndexReader = new SurrogateIndexReader(arguments[0] as string, reader, surrogateNCacheDirectory, _cacheContext, _dataFormatService, reader.GetType());
                    break;
                // Overload 2 passes the integer in argument 2 to DirectoryReader.Open for each
                // bucket directory.
                case 2:
                    surrogateNCacheDirectory = arguments[1] as SurrogateNCacheDirectory;
                    reader = GetIndexReaders(surrogateNCacheDirectory, (int)arguments[2]);
                    surrogateIndexReader = new SurrogateIndexReader(arguments[0] as string, reader, surrogateNCacheDirectory, _cacheContext, _dataFormatService, reader.GetType());
                    break;
                // Overload 3 takes the reader straight from the writer surrogate, passing the bool
                // in argument 2, and uses the writer's directory surrogate.
                case 3:
                    SurrogateIndexWriter surrogateIndexWriter = arguments[1] as SurrogateIndexWriter;
                    surrogateNCacheDirectory = surrogateIndexWriter.SurrogateNCacheDirectory;
                    reader = surrogateIndexWriter.GetDirectoryReader(((bool)arguments[2]));
                    surrogateIndexReader = new SurrogateIndexReader(arguments[0] as string, reader, surrogateNCacheDirectory, _cacheContext, _dataFormatService, reader.GetType());
                    break;
            }
            return surrogateIndexReader;
        }

        /// <summary>
        /// Keeps the first analyzer recorded for a UID. Later calls with the same UID are ignored.
        /// </summary>
        public void AddWriterAnalyzer(string objectUid,Analyzer analyzer)
        {
            lock (_analyzers)
            {
                if (!_analyzers.ContainsKey(objectUid))
                {
                    _analyzers.Add(objectUid, analyzer);
                }
            }
        }

        /// <summary>
        /// Returns null when no analyzer was recorded for the UID.
        /// </summary>
        public Analyzer GetWriterAnalyzer(string objectUid)
        {
            if (_analyzers.ContainsKey(objectUid))
            {
                return _analyzers[objectUid];
            }

            return null;
        }

        public void RemoveWriterAnalyzer(string objectUid)
        {
            lock (_analyzers)
            {
                _analyzers.Remove(objectUid);
            }
        }

        /// <summary>
        /// Clears every managed index through its writer.
        /// </summary>
        public void ClearAllIndexes()
        {
            foreach (var index in this._indexManager)
            {
                index.Writer.ClearIndex();
            }
        }

        /// <summary>
        /// Uses the given analyzer and passes true as the third GetIndex argument, like the
        /// directory path in CreateInstance.
        /// </summary>
        public Index CreateTransferedIndex(string indexName, Analyzer analyzer)
        {
            return this._indexManager.GetIndex(indexName, analyzer, true, _cacheContext.IsStartedAsMirror);
        }

        /// <summary>
        /// Returns null when IndexManager has no index by that name.
        /// </summary>
        public SurrogateIndexWriter GetWriter(string indexName)
        {
            Index index = this._indexManager.GetIndex(indexName, null, false, _cacheContext.IsStartedAsMirror);
            if (index != null)
            {
                return index.Writer;
            }
            return null;
        }

        /// <summary>
        /// Returns null both when the index is missing and when it has no taxonomy writer yet.
        /// </summary>
        public SurrogateDirectoryTaxonomyWriter GetTaxoWriter(string indexName)
        {
            Index index = this._indexManager.GetIndex(indexName, null, false, _cacheContext.IsStartedAsMirror);
            if (index == null)
            {
                return null;
            }
            return index.TaxoWriter;
        }

        /// <summary>
        /// Opens one reader per permanent local bucket and wraps them all in a MultiReader. The
        /// value argument goes to DirectoryReader.Open for each bucket.
        /// </summary>
        private IndexReader GetIndexReaders(SurrogateNCacheDirectory ncacheDirectory, int value = 1)
        {
            IList<int> bucketIds = ncacheDirectory.PermanentLocalBucketIds;
            List<IndexReader> indexReaders = new List<IndexReader>();
            for (int i = 0; i < bucketIds.Count; i++)
            {
                int bucketId = bucketIds[i];
                Directory directory = ncacheDirectory.GetDirectory(bucketId);
                Address localAddress = ncacheDirectory.CacheContext.LocalAddress;
                // Buckets under state transfer to or from this node are skipped.
                if (!ncacheDirectory.CacheContext.CachingModule.DistributionMgr.IsBucketUnderStateTransfer(localAddress, bucketId))
                {
                    // A bucket is read only if its directory exists and its status latch has bit 1
                    // set. For example, latch value 2 is skipped and 3 is read.
                    if (directory != null && directory.DirectoryExist() && directory.StatusLatch.IsAnyBitsSet(1))
                    {
                        IndexReader indexReader = null;

                        indexReader = DirectoryReader.Open(directory,value);
                        if (indexReader != null)
                        {
                            indexReaders.Add(indexReader);
                        }
                    }
                }
            }
            // When no bucket qualifies, the result is an empty MultiReader rather than null.
            return new MultiReader(indexReaders.ToArray());
        }

        private void RunTestToLoadIndexes()
        {
            _indexManager.VerifyConfiguredIndices();
        }

        /// <summary>
        /// The index count statistic is refreshed only when registration reports true, and it is
        /// set to the total configured count for this node's mirror mode.
        /// </summary>
        internal void RegisterIndexMetadata(string indexName, string path, string objectUID, bool isMirror, bool isTaxonomy)
        {
            if(_indexManager.MetaDataManager.RegisterIndexMetadata(indexName, path, objectUID, isMirror, isTaxonomy))
            {
                _cacheContext.ModulePerfStatsColl.IncrementIndexesCount(_indexManager.MetaDataManager.GetAllConfiguredIndexesCount(_cacheContext.IsStartedAsMirror));
            }
        }

        /// <summary>
        /// True only while the client has recorded objects. HandleClientDeath removes the entry.
        /// </summary>
        internal bool ClientExist(string clientID)
        {
            return _clientObjects.ContainsKey(clientID);
        }

        /// <summary>
        /// Each item in bucketIds must be a boxed int, and each index writer must wrap a
        /// MultiIndexWriter, or the casts throw.
        /// </summary>
        public void InitializBucket(ArrayList bucketIds)
        {
            foreach (var index in this._indexManager)
            {
                foreach (var bucket in bucketIds)
                {
                    // InitializeAfterStateTransfer runs once for each bucket that has a writer.
                    // For example, three matching buckets call it three times on the same index.
                    if (((MultiIndexWriter)index.Writer.WrappedInstance).GetWriter((int)bucket, true) != null)
                    {
                        ((MultiIndexWriter)index.Writer.WrappedInstance).InitializeAfterStateTransfer();
                    }
                }
            }
        }
    }
}
