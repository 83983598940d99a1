// Stand-in for the Lucene.Net fork (not served): the server-side surrogates of facets, taxonomies and drill
// sideways, handing on to Lucene.Net.Facet 4.8.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Module.Lucene.RPCFramework;
using Lucene.Net.Facet.SortedSet;
using Lucene.Net.Facet.Taxonomy.Directory;
using Lucene.Net.Index;
using Lucene.Net.Search;

namespace Lucene.Net.Facet
{
    public class SurrogateFacetsConfig : SurrogateBase
    {
        public SurrogateFacetsConfig(string objectUID, CacheContext context, FacetsConfig config) : base(objectUID)
        {
            Config = config ?? new FacetsConfig();
        }

        public FacetsConfig Config { get; }
        public override object WrappedInstance => Config;
        public override void Dispose() { }

        [TargetMethod(MethodName.FacetsConfigSetHierarchical)]
        public object SetHierarchical(object[] args) { Config.SetHierarchical((string)args[0], (bool)args[1]); return null; }

        [TargetMethod(MethodName.FacetsConfigSetMultiValued)]
        public object SetMultiValued(object[] args) { Config.SetMultiValued((string)args[0], (bool)args[1]); return null; }

        [TargetMethod(MethodName.FacetsConfigSetRequireDimCount)]
        public object SetRequireDimCount(object[] args) { Config.SetRequireDimCount((string)args[0], (bool)args[1]); return null; }

        [TargetMethod(MethodName.FacetsConfigSetIndexFieldName)]
        public object SetIndexFieldName(object[] args) { Config.SetIndexFieldName((string)args[0], (string)args[1]); return null; }

        [TargetMethod(MethodName.FacetsConfigDispose)]
        public object DisposeConfig(object[] args) => null;

        public override SurrogateObjectState GetSurrogateObjectState()
        {
            return new SurrogateObjectState { ObjectUID = ObjectUID, InstanceType = typeof(FacetsConfig).FullName, Type = SurrogateObjectStateType.Facet, FacetsConfig = Config };
        }
    }

    public class SurrogateFacetsCollector : SurrogateBase
    {
        public SurrogateFacetsCollector(string objectUID, bool keepScores, CacheContext context) : base(objectUID)
        {
            NCacheFacetsCollector = new FacetsCollector(keepScores);
        }

        public FacetsCollector NCacheFacetsCollector { get; }
        public override object WrappedInstance => NCacheFacetsCollector;
        public override void Dispose() { }

        /// <summary>FacetsCollector.Search(searcher, query, [filter,] n, collector).</summary>
        public static TopDocs Search(object[] arguments, int overload)
        {
            IndexSearcher searcher = ((SurrogateIndexSearcher)arguments[0]).Searcher;
            FacetsCollector collector = ((SurrogateFacetsCollector)arguments[arguments.Length - 1]).NCacheFacetsCollector;
            if (arguments.Length > 4)
                return FacetsCollector.Search(searcher, (Query)arguments[1], arguments[2] as Filter, (int)arguments[3], collector);
            return FacetsCollector.Search(searcher, (Query)arguments[1], (int)arguments[2], collector);
        }
    }

    /// <summary>Counts or sums of one kind of facets; the kinds differ only in what they build.</summary>
    public abstract class SurrogateFacets : SurrogateBase
    {
        protected SurrogateFacets(string objectUID) : base(objectUID) { }

        public Facets Facets { get; protected set; }
        public Hashtable ClusterIPMap { get; set; }
        public override object WrappedInstance => Facets;
        public override void Dispose() { }

        [TargetMethod(MethodName.FacetsGetTopChildren)]
        public object GetTopChildren(object[] args) => Facets.GetTopChildren((int)args[0], (string)args[1], args.Length > 2 ? (string[])args[2] : new string[0]);

        [TargetMethod(MethodName.FacetsGetSpecificValue)]
        public object GetSpecificValue(object[] args) => Facets.GetSpecificValue((string)args[0], args.Length > 1 ? (string[])args[1] : new string[0]);

        [TargetMethod(MethodName.FacetsGetAllDims)]
        public object GetAllDims(object[] args) => Facets.GetAllDims((int)args[0]);

        [TargetMethod(MethodName.FacetsDispose)]
        public object DisposeFacets(object[] args) => null;
    }

    public class SurrogateMultiFacets : SurrogateFacets
    {
        public SurrogateMultiFacets(string objectUID, IDictionary<string, SurrogateFacets> dimToFacets, SurrogateFacets defaultFacets) : base(objectUID)
        {
            Facets = new MultiFacets(dimToFacets.ToDictionary(p => p.Key, p => p.Value.Facets), defaultFacets?.Facets);
        }
    }

    public class SurrogateDrillSideways : SurrogateBase
    {
        public SurrogateDrillSideways(string objectUID, SurrogateIndexSearcher searcher, SurrogateFacetsConfig config, SurroagateDirectoryTaxonomyReader taxoReader,
            SurrogateDefaultSortedSetDocValuesReaderState state, IObjectContainer container) : base(objectUID)
        {
            DrillSideways = state != null ? new DrillSideways(searcher.Searcher, config.Config, state.State) : new DrillSideways(searcher.Searcher, config.Config, taxoReader.Reader);
        }

        public DrillSideways DrillSideways { get; }
        public override object WrappedInstance => DrillSideways;
        public override void Dispose() { }

        [TargetMethod(MethodName.DrillSidewaysResultSearch)]
        public object Search(object[] args) => DrillSideways.Search((DrillDownQuery)args[0], (int)args[1]);

        [TargetMethod(MethodName.DrillSidewaysDispose)]
        public object DisposeDrillSideways(object[] args) => null;
    }
}

namespace Lucene.Net.Facet.Range
{
    using Lucene.Net.Queries.Function;
    using Lucene.Net.Queries.Function.ValueSources;

    public class SurrogateDoubleRangeFacetCounts : SurrogateFacets
    {
        public SurrogateDoubleRangeFacetCounts(string objectUID, string field, ValueSource valueSource, SurrogateFacetsCollector hits, Filter filter, DoubleRange[] ranges) : base(objectUID)
        {
            Facets = new DoubleRangeFacetCounts(field, valueSource ?? new DoubleFieldSource(field), hits.NCacheFacetsCollector, filter, ranges);
        }
    }

    public class SurrogateInt64RangeFacetCounts : SurrogateFacets
    {
        public SurrogateInt64RangeFacetCounts(string objectUID, string field, ValueSource valueSource, SurrogateFacetsCollector hits, Filter filter, Int64Range[] ranges) : base(objectUID)
        {
            Facets = new Int64RangeFacetCounts(field, valueSource, hits.NCacheFacetsCollector, filter, ranges);
        }
    }
}

namespace Lucene.Net.Facet.SortedSet
{
    public class SurrogateDefaultSortedSetDocValuesReaderState : SurrogateBase
    {
        public SurrogateDefaultSortedSetDocValuesReaderState(string objectUID, SurrogateIndexReader reader, string field) : base(objectUID)
        {
            State = new DefaultSortedSetDocValuesReaderState(reader.Reader, field ?? FacetsConfig.DEFAULT_INDEX_FIELD_NAME);
        }

        public DefaultSortedSetDocValuesReaderState State { get; }
        public override object WrappedInstance => State;
        public override void Dispose() { }

        [TargetMethod(MethodName.SurrogateDefaultSortedSetDocValuesReaderStateDispose)]
        public object DisposeState(object[] args) => null;
    }

    public class SurrogateSortedSetDocValuesFacetCounts : SurrogateFacets
    {
        public SurrogateSortedSetDocValuesFacetCounts(string objectUID, SurrogateDefaultSortedSetDocValuesReaderState state, SurrogateFacetsCollector hits) : base(objectUID)
        {
            Facets = new SortedSetDocValuesFacetCounts(state.State, hits.NCacheFacetsCollector);
        }
    }
}

namespace Lucene.Net.Facet.Taxonomy
{
    using Lucene.Net.Queries.Function;

    public class SurrogateFastTaxonomyFacetCounts : SurrogateFacets
    {
        public SurrogateFastTaxonomyFacetCounts(string objectUID, string indexFieldName, SurroagateDirectoryTaxonomyReader taxoReader, SurrogateFacetsConfig config, FacetsCollector hits) : base(objectUID)
        {
            Facets = new FastTaxonomyFacetCounts(indexFieldName ?? FacetsConfig.DEFAULT_INDEX_FIELD_NAME, taxoReader.Reader, config.Config, hits);
        }
    }

    public class SurrogateTaxonomyFacetSumInt32Associations : SurrogateFacets
    {
        public SurrogateTaxonomyFacetSumInt32Associations(string objectUID, string indexFieldName, SurroagateDirectoryTaxonomyReader taxoReader, SurrogateFacetsConfig config, SurrogateFacetsCollector hits) : base(objectUID)
        {
            Facets = new TaxonomyFacetSumInt32Associations(indexFieldName ?? FacetsConfig.DEFAULT_INDEX_FIELD_NAME, taxoReader.Reader, config.Config, hits.NCacheFacetsCollector);
        }
    }

    public class SurrogateTaxonomyFacetSumSingleAssociations : SurrogateFacets
    {
        public SurrogateTaxonomyFacetSumSingleAssociations(string objectUID, string indexFieldName, SurroagateDirectoryTaxonomyReader taxoReader, SurrogateFacetsConfig config, SurrogateFacetsCollector hits) : base(objectUID)
        {
            Facets = new TaxonomyFacetSumSingleAssociations(indexFieldName ?? FacetsConfig.DEFAULT_INDEX_FIELD_NAME, taxoReader.Reader, config.Config, hits.NCacheFacetsCollector);
        }
    }

    public class SurrogateTaxonomyFacetSumValueSource : SurrogateFacets
    {
        public SurrogateTaxonomyFacetSumValueSource(string objectUID, SurroagateDirectoryTaxonomyReader taxoReader, SurrogateFacetsConfig config, SurrogateFacetsCollector hits, ValueSource valueSource) : base(objectUID)
        {
            Facets = new TaxonomyFacetSumValueSource(taxoReader.Reader, config.Config, hits.NCacheFacetsCollector, valueSource);
        }
    }
}

namespace Lucene.Net.Facet.Taxonomy.Directory
{
    using Lucene.Net.Facet.Taxonomy.WriterCache;
    using Lucene.Net.Store;
    using Alachisoft.NCache.Common.Extensibility.Server;

    /// <summary>An index's taxonomy, kept beside its buckets under &lt;index&gt;/main/taxonomy.</summary>
    public class SurrogateDirectoryTaxonomyWriter : SurrogateBase
    {
        private readonly SurrogateNCacheDirectory _directory;
        private readonly SurrogateIndexWriter _indexWriter;
        private readonly OpenMode _openMode;

        public SurrogateDirectoryTaxonomyWriter(string objectUID, SurrogateNCacheDirectory directory, SurrogateIndexWriter indexWriter, OpenMode openMode, ITaxonomyWriterCache cache, CacheContext context) : base(objectUID)
        {
            _directory = directory;
            _indexWriter = indexWriter;
            _openMode = openMode;
            Writer = new DirectoryTaxonomyWriter(FSDirectory.Open(System.IO.Path.Combine(directory.FullPath, "taxonomy")), openMode, cache);
        }

        public DirectoryTaxonomyWriter Writer { get; }
        public override object WrappedInstance => Writer;

        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, Alachisoft.NCache.Common.Module.ModuleOperationContext operationContext)
        {
            SurrogateResponse response = base.InvokeMethod(method, overload, arguments, operationContext);
            response.ReplicateOperation = true;
            response.Dispose = false;
            return response;
        }

        [TargetMethod(MethodName.TaxoWriterAddCategory)]
        public object AddCategory(object[] args) => Writer.AddCategory((FacetLabel)args[0]);

        /// <summary>Builds a document's facet fields against this taxonomy and adds it to the index.</summary>
        [TargetMethod(MethodName.TaxoWriterAddTaxonomyDocument)]
        public object AddTaxonomyDocument(object[] args)
        {
            FacetsConfig config = args[0] as FacetsConfig ?? ((SurrogateFacetsConfig)args[0]).Config;
            _indexWriter.AddDocument(new object[] { config.Build(Writer, (Documents.Document)args[1]) });
            return null;
        }

        /// <summary>The stand-in keeps one taxonomy per index, shared by its buckets: a bucket has none of its own to delete.</summary>
        public void DeleteBucketData(int bucketId)
        {
        }

        [TargetMethod(MethodName.TaxoWriterCommit)]
        public object CommitTaxonomy(object[] args)
        {
            Writer.Commit();
            return null;
        }

        [TargetMethod(MethodName.TaxoWriterCount)]
        public object Count(object[] args) => Writer.Count;

        public override SurrogateObjectState GetSurrogateObjectState()
        {
            return new SurrogateObjectState { ObjectUID = ObjectUID, IndexName = _directory.IndexName, InstanceType = typeof(DirectoryTaxonomyWriter).FullName, Type = SurrogateObjectStateType.Taxonomy, OpenMode = (int)_openMode };
        }

        public override void Dispose()
        {
            Writer.Dispose();
            Writer.Directory.Dispose();
        }
    }

    public class SurroagateDirectoryTaxonomyReader : SurrogateBase
    {
        private SurroagateDirectoryTaxonomyReader(string objectUID, DirectoryTaxonomyReader reader) : base(objectUID)
        {
            Reader = reader;
        }

        public DirectoryTaxonomyReader Reader { get; }
        public override object WrappedInstance => Reader;

        /// <summary>On a taxonomy writer (near real time) or on the directory's last committed taxonomy.</summary>
        public static SurroagateDirectoryTaxonomyReader CreateDirectoryTaxonomyReader(string objectUID, SurrogateNCacheDirectory directory, SurrogateDirectoryTaxonomyWriter taxoWriter,
            byte[] callBytes, SurrogateIndexWriter indexWriter, IObjectContainer container)
        {
            DirectoryTaxonomyReader reader = taxoWriter != null ? new DirectoryTaxonomyReader(taxoWriter.Writer)
                : new DirectoryTaxonomyReader(FSDirectory.Open(System.IO.Path.Combine(directory.FullPath, "taxonomy")));
            return new SurroagateDirectoryTaxonomyReader(objectUID, reader);
        }

        /// <summary>A reader on the taxonomy's changes since this one, or null when there are none.</summary>
        public static SurroagateDirectoryTaxonomyReader OpenIfChanged(SurroagateDirectoryTaxonomyReader reader, string objectUID)
        {
            DirectoryTaxonomyReader changed = TaxonomyReader.OpenIfChanged(reader.Reader);
            return changed == null ? null : new SurroagateDirectoryTaxonomyReader(objectUID, changed);
        }

        [TargetMethod(MethodName.TaxoReaderCount)]
        public object Count(object[] args) => Reader.Count;

        [TargetMethod(MethodName.TaxoReaderDisposeReader)]
        public object DisposeReader(object[] args)
        {
            Dispose();
            return null;
        }
    }
}

namespace Lucene.Net.Facet.Taxonomy.Directory
{
    using Lucene.Net.Facet.Taxonomy.WriterCache;

    /// <summary>The fork's static default cache of a taxonomy writer (Lucene's own default).</summary>
    public static class DirectoryTaxonomyWriterDefaults
    {
        extension(DirectoryTaxonomyWriter)
        {
            public static ITaxonomyWriterCache DefaultTaxonomyWriterCache()
            {
                return new Cl2oTaxonomyWriterCache(1024, 0.15f, 3);
            }
        }
    }
}
