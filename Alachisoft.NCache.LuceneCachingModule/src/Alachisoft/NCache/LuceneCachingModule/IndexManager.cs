using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Extensibility.Module;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Facet.Taxonomy.Directory;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;

using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Module.Dom;
using DomIndex = Alachisoft.NCache.Common.Module.Dom.Index;


namespace Alachisoft.NCache.LuceneCachingModule
{
    // IndexManager class which manages all index operations
    public class IndexManager : IDisposable, IEnumerable<Index>
    {
        // Private variable holding the index 
        private Dictionary<string, Index> _indices = new Dictionary<string, Index>(StringComparer.InvariantCultureIgnoreCase);

        // Private variable holding the CacheContext used to get the configuration and other options
        private CacheContext _context = null;

        LuceneServerObjectManager _objectManager;

        // Variable holdingn the configured path for indices
        private string _indexPath = null;

        // Write configuration for the IndexWriters
        private IndexWriterConfig _config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48));

        private object _syncLock = new object();

        public LuceneServerObjectManager ObjectManager { get { return _objectManager; } }

        ModuleMetaDataManager _metaDataManger;
        public ModuleMetaDataManager MetaDataManager { get { return _metaDataManger; }}


        public IndexManager(CacheContext context, LuceneServerObjectManager objectManager)
        {
            _context = context;
            _objectManager = objectManager;

            // Retrieving the Module Configuration
            ModuleConfig config = _context.Config;

            // Searching for Index Path configuration
            if(config.Parameters != null)
            {
                string path = null;

                // IndexPath must be configured in Lucene config section
                // if not, then set by default to the distribution directory
                if (config.Parameters.TryGetValue("IndexPath", out path))
                {
                    // The configured path gets a "data" subfolder appended; the distribution
                    // directory used as fallback gets no such suffix.
                    _indexPath = Path.Combine(path, "data");
                }
            }

            // Reached both when IndexPath is absent and when it was configured as an empty string.
            if (string.IsNullOrEmpty(_indexPath))
            {
                _indexPath = AppUtil.MapDistributionDir;
            }


            // The distribution directory can itself be empty, so construction fails here rather
            // than later on an unusable path.
            if (string.IsNullOrEmpty(_indexPath))
            {
                throw new ArgumentException("Index path is null or empty");
            }
        }

        /// <summary>
        /// Only attaches the writer to an index that already exists; an unknown name is silently
        /// ignored because GetIndex is called with createNew false.
        /// </summary>
        public void SetTaxonomyWriter(SurrogateDirectoryTaxonomyWriter writer, string indexName, bool isMirror)
        {
            try
            {
                lock (_syncLock)
                {
                    // Retrieving the index instance by name
                    Index index = GetIndex(indexName, null, false, isMirror);

                    // If index is not null, then we will configure the taxonomy writer
                    if (index != null)
                    {
                        // The final true argument marks this registration as taxonomy; the index
                        // count is refreshed only when registration reports a change.
                        if (_metaDataManger.RegisterIndexMetadata(indexName, index.Directory.DirectoryPath, null, isMirror, true))
                            _context.ModulePerfStatsColl.IncrementIndexesCount(_metaDataManger.GetAllConfiguredIndexesCount(isMirror));

                        index.TaxoWriter = writer;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Throws NullReferenceException if the index does not exist, since no index is created
        /// here.
        /// </summary>
        public SurrogateDirectoryTaxonomyWriter GetTaxonomyWriter(string indexName, bool isMirror)
        {
            return GetIndex(indexName, null, false, isMirror).TaxoWriter;
        }

        /// <summary>
        /// Retrieves the index of the given <paramref name="indexName"/>. If the index 
        /// does not exist then it will create a new one based on the value of the
        /// <paramref name="createNew"/> parameter. The analyzer can be provided by the user
        /// when the index is to be created.
        /// </summary>
        /// <param name="indexName">Name of the index to lookup</param>
        /// <param name="analyzer">Analyzer to be used if index doesn't exist</param>
        /// <param name="createNew">Says whether to create a new index or not in case the index doesn't exist</param>
        /// <returns>Index instance corresponding to the index name</returns>
        public Index GetIndex(string indexName, Analyzer analyzer, bool createNew, bool isMirror)
        {
            // Lookup and creation share one lock, so two callers asking for the same new name get
            // a single Index instance.
            Index index = null;
            lock (_syncLock)
            {
                // TryGetValue will return the index associated with the name
                if (!_indices.TryGetValue(indexName, out index) && createNew)
                {
                    // Cloning the writer configuration for the new index
                    IndexWriterConfig config = _config.Clone() as IndexWriterConfig;

                    // Each index works on its own clone, so overriding the analyzer never changes
                    // the shared template configuration.
                    if (analyzer != null)
                        config = new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer);

                    // Initializing a new object
                    index = new Index(indexName, _indexPath, config, _context);

                    // The manager reference is set before Initialize so the index can reach back
                    // to it during initialization.
                    index.Manager = this;


                    // adding the new object to the index dictionary
                    _indices.Add(indexName, index);

                    // Initialize the Index
                    try
                    {
                        index.Initialize();
                    }
                    catch
                    {
                        _indices.Remove(indexName);
                        throw;
                    }

                    // Registered only after Initialize succeeds; if Initialize throws, the index
                    // is removed from the dictionary and gets no metadata entry.
                    if (_metaDataManger.RegisterIndexMetadata(indexName, index.Directory.DirectoryPath, null, isMirror, false))
                        _context.ModulePerfStatsColl.IncrementIndexesCount(_metaDataManger.GetAllConfiguredIndexesCount(isMirror));
                }
            }
            return index;
        }

        /// <summary>
        /// Method used to remove the index
        /// </summary>
        /// <param name="indexName">Index to be removed</param>
        public void RemoveIndex(string indexName)
        {
            // Removing an unknown name does nothing.
            lock (_syncLock)
            {
                Index index = null;

                if (_indices.TryGetValue(indexName, out index))
                {
                    // The perf counter is set to the current configured count, using the mirror
                    // flag of the running cache rather than a caller-supplied one.
                    if(_metaDataManger.UnRegisterIndexMetadata(indexName))
                        _context.ModulePerfStatsColl.IncrementIndexesCount(_metaDataManger.GetAllConfiguredIndexesCount(_context.IsStartedAsMirror));

                    // Dispose the index
                    index.Dispose();

                    // Removing the index from list
                    _indices.Remove(indexName);
                }
            }

        }
        #region IDisposable
        public void Dispose()
        {
            lock (_syncLock)
            {
                // A failing Dispose on one index must not stop the others from being disposed, so
                // its exception is swallowed.
                foreach (var index in _indices.Values)
                {
                    try
                    {
                        index.Dispose();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                _indices.Clear();
            }
        }
        #endregion

        #region IEnumerable<LuceneIndex> Members

        /// <summary>
        /// Enumerates the live dictionary without taking the lock; adding or removing an index
        /// during enumeration makes it throw.
        /// </summary>
        public IEnumerator<Index> GetEnumerator()
        {
            return _indices.Values.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _indices.Values.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Must run before any index is fetched or removed, because those paths dereference the
        /// metadata manager unconditionally.
        /// </summary>
        internal void Initialize(string indexPath)
        {
            _metaDataManger = ModuleMetaDataManager.GetInstance(indexPath);

        }

        /// <summary>
        /// Only checks that each configured index directory on disk can be opened; problems are
        /// logged, never thrown.
        /// </summary>
        internal void VerifyConfiguredIndices() {
             DomIndex[] ConfiguredIndexes = MetaDataManager?.GetAllConfiguredIndexes();

            if (ConfiguredIndexes != null)
            {
                foreach (var index in ConfiguredIndexes)
                {
                    string indexDir = Path.Combine(_indexPath, index.Path);

                    // A missing directory is skipped without logging.
                    if (System.IO.Directory.Exists(indexDir))
                    {
                        DirectoryReader reader = null;
                        try
                        {
                            reader = DirectoryReader.Open(FSDirectory.Open(Path.Combine(_indexPath, index.Path)));

                            if (reader == null)
                                _context.NCacheLog.Error("LuceneModule", $"Index not found: {index.Name} ");

                        }
                        catch (Exception e)
                        {
                            _context.Cache.NCacheLog.Error("LuceneModule", $"Index: {index.Name} Error: {e.Message}");
                        }
                        finally
                        {
                            reader?.Dispose();
                        }
                    }
                }
            }
        }
    }
}
