/*
 * Buffers Lucene documents per index name in one shared instance and writes them to cache-backed
 * indexes in batches. Add files each entry's document under every index it names and flushes
 * through AddAllData once the buffered count reaches the bulk size. AddAllData opens one
 * IndexWriter per index the first time that index is flushed and reuses it afterwards. CommitData
 * commits what the writers hold, and Dispose closes every writer and clears the shared instance.
 */
using System;
using System.Collections.Generic;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Alachisoft.NCache.LuceneCachingModule;


namespace Alachisoft.NCache.Automation.ToolsCommon
{
    public class LuceneModuleDataLoader : IDisposable
    {
        /// <summary>
        /// Shared instance; the cacheName and bulkSize passed to later GetDataLoader calls are
        /// ignored until Dispose resets it.
        /// </summary>
        private static LuceneModuleDataLoader _dataLoaderInstance;
        private Dictionary<string, IndexWriter> writers = new Dictionary<string,IndexWriter>();
        /// <summary>
        /// Pending documents per index name, keyed by the document object; adding the same document
        /// object twice to one index makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, Dictionary<IEnumerable<Lucene.Net.Index.IIndexableField>, Analyzer>> entries = new Dictionary<string, Dictionary<IEnumerable<Lucene.Net.Index.IIndexableField>, Analyzer>>();
        private string _cacheName;
        private long _bulkSize;
        /// <summary>
        /// Counts one per index an entry joins, so with a bulk size of 3, two entries that each
        /// name two indexes reach 4 and trigger a flush on the second Add.
        /// </summary>
        private int _documentCount=0;

        private LuceneModuleDataLoader(string cacheName,long bulkSize)
        {
            _cacheName = cacheName;
            _bulkSize = bulkSize;
        }

        /// <summary>
        /// Returns the single shared data loader instance, creating it on first use.
        /// </summary>
        /// <param name="cacheName"> Name of the cache that holds the indexes </param>
        /// <param name="bulkSize"> Number of documents collected before they are written to the indexes </param>
        /// <returns>Singleton Instance of LuceneModuleDataLoader</returns>
        public static LuceneModuleDataLoader GetDataLoader(string cacheName,long bulkSize)
        {
            if (_dataLoaderInstance == null)
            {
                _dataLoaderInstance = new LuceneModuleDataLoader(cacheName,bulkSize);
            }
            return _dataLoaderInstance;
        }


        #region<New AddDocuments API>

        public void Add(LuceneCacheEntry entry)
        {
            foreach (string indexName in entry.IndexNames)
            {
                if (!entries.ContainsKey(indexName))
                {
                    entries.Add(indexName, new Dictionary<IEnumerable<IIndexableField>, Analyzer>());
                }
                entries[indexName].Add(entry.Document, entry.Analyzer);
                _documentCount++;
            }
            if (_documentCount >= _bulkSize)
                AddAllData();


        }
        public void AddAllData()
        {

            foreach (var kvp in entries)
            {
                var key = kvp.Key;

                if (!writers.ContainsKey(key))
                {
                    IndexWriterConfig config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48));
                    // Writers stay open across flushes and are reused for later batches of the
                    // same index.
                    IndexWriter w = new IndexWriter(NCacheDirectory.Open(_cacheName, key), config);
                    writers.Add(key, w);
                }
                writers[key].AddDocuments(kvp.Value.Keys);

            }

            // Clearing the buffer and count after writing keeps the next batch from resending
            // these documents.
            entries.Clear();
            _documentCount = 0;
        }

        public void CommitData()
        {

            foreach (var kvp in writers)
            {
                kvp.Value.Commit();
            }
        }

        #endregion
        public void Dispose()
        {
            foreach (var kvp in writers)
            {
                kvp.Value.Dispose();
            }
            // Documents still buffered and not yet passed to AddAllData are not written here.
            _dataLoaderInstance = null;
        }

    }




}
