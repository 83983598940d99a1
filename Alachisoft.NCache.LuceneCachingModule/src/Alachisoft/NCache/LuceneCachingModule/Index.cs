/*
 * Ties one named Lucene index to its cache-backed directory and writers and tears them down when
 * that directory is deleted. The constructor only stores settings, so Initialize must run first:
 * it builds the directory, builds the index writer over it, starts the writer's asynchronous setup
 * and only then registers for directory events. Deletion is handled in two steps: before the
 * delete the writers are detached from the directory and disposed, and after it the directory is
 * disposed and Manager is asked to drop the index by Name.
 */
using Lucene.Net.Index;
using Lucene.Net.Store;

using System;
using System.IO;

using Alachisoft.NCache.Extensibility.Module;

namespace Alachisoft.NCache.LuceneCachingModule
{
    public class Index : IDisposable, IDirectoryEventListener
    {
        private IndexWriterConfig _config;
        private string _path;

        public string Name { get; set; }
        public SurrogateIndexWriter Writer { get; protected set; }
        public SurrogateNCacheDirectory Directory { get; protected set; }
        public global::Lucene.Net.Facet.Taxonomy.Directory.SurrogateDirectoryTaxonomyWriter TaxoWriter { get; set; }
        public CacheContext Context { get; protected set; }
        public IndexManager Manager { get; set; }

        public Index(string name, string path, IndexWriterConfig config, CacheContext context)
        {
            Name = name;
            _config = config;
            _path = path;
            Context = context;
        }

        public void Initialize()
        {
            Directory = new SurrogateNCacheDirectory("SurrogateNCacheDirectory." + Name.ToLower(), _path, Name,
                "SingltonInsance", null, Context, null);
            Writer = new SurrogateIndexWriter("SurrogateIndexWriter." + Name.ToLower(), Directory, _config, Context,
                null, LuceneServerObjectManager.DataFormatService);
            // Setup continues in the background, so callers use IsInitialized with a timeout to
            // wait until the writer is ready.
            Writer.InitializeAsync();

            Directory.RegisterEventListener(this);
        }

        public bool IsInitialized(TimeSpan waitTimeout)
        {
            // Returns false before Initialize has run, or after OnBeforeDirectoryDelete has
            // cleared the writer.
            if (Writer == null) return false;

            return Writer.IsInitialized(waitTimeout);
        }

        public void Dispose()
        {
            Writer?.Dispose();
            TaxoWriter?.Dispose();
            Directory?.Dispose();
        }

        public void OnBeforeDirectoryDelete(string indexName)
        {
            // Writers are unregistered as dependants of the directory before they are disposed, so
            // the directory no longer refers to them during the delete.
            Directory.RemoveDependantInstance(Writer.ObjectUID);
            if (TaxoWriter != null)
                Directory.RemoveDependantInstance(TaxoWriter.ObjectUID);

            Writer?.Dispose();
            TaxoWriter?.Dispose();

            Writer = null;
            TaxoWriter = null;
        }

        public void OnAfterDirectoryDelete(string indexName)
        {
            Directory?.Dispose();
            Directory = null;
            // Manager must be assigned before a directory delete completes, because it is called
            // here without a null check.
            Manager.RemoveIndex(Name);
        }
    }
}
