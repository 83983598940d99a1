/*
 * Gathers the operation names for the Lucene remote calls as string constants, grouped by the
 * object they act on: writer, directory, reader, searcher, taxonomy and facets. Code that matches
 * on these names sees only the values, so constants with equal values cannot be told apart.
 */
namespace Alachisoft.NCache.Module.Lucene.RPCFramework
{
    /// <summary>
    /// All members are const, which makes them static and compiles them into each caller as
    /// literals; a changed value takes effect only once every dependent assembly is rebuilt.
    /// </summary>
    public struct MethodName
    {
        /// <summary>
        /// The first four names sit above any heading comment, and each value equals its constant's
        /// name.
        /// </summary>
        public const string WriteToIndex = "WriteToIndex";
        public const string UpdateToIndex = "UpdateToIndex";
        public const string RemoveFromIndex = "RemoveFromIndex";
        public const string GetReader = "GetReader";

        //Indexwriter Methods:
        public const string IndexWriter = "IndexWriter";
        /// <summary>
        /// The value is "NumDeletedDocs", the same as ReaderNumDeletedDocs, while the Get-prefixed
        /// GetNumDeletedDocs is a different string.
        /// </summary>
        public const string WriterNumDeletedDocs = "NumDeletedDocs";
        public const string GetConfig = "GetConfig";
        public const string DisposeWriter = "DisposeWriter";
        public const string GetAnalyzer = "GetAnalyzer";
        public const string GetDirectory = "GetDirectory";
        /// <summary>
        /// Writer counts use Get-prefixed values, whereas the reader's NumDocs and MaxDoc are
        /// unprefixed, so the two sets do not collide.
        /// </summary>
        public const string GetMaxDoc = "GetMaxDoc";
        public const string GetNumDocs = "GetNumDocs";
        public const string AddDocument = "AddDocument";
        public const string AddDocuments = "AddDocuments";
        public const string UpdateDocuments = "UpdateDocuments";
        public const string DeleteDocuments = "DeleteDocuments";
        public const string TryDeleteDocument = "TryDeleteDocument";
        public const string UpdateDocument = "UpdateDocument";
        public const string UpdateNumericDocValue = "UpdateNumericDocValue";
        public const string UpdateBinaryDocValue = "UpdateBinaryDocValue";
        public const string ForceMerge = "ForceMerge";
        public const string ForceMergeDeletes = "ForceMergeDeletes";
        public const string MaybeMerge = "MaybeMerge";
        public const string GetMergingSegments = "GetMergingSegments";
        public const string NextMerge = "NextMerge";
        public const string HasPendingMerges = "HasPendingMerges";
        public const string Rollback = "Rollback";
        public const string DeleteAll = "DeleteAll";
        public const string WaitForMerges = "WaitForMerges";
        public const string AddIndexes = "AddIndexes";
        /// <summary>
        /// The writer's commit names differ from the taxonomy writer's PrepareTaxonomyCommit,
        /// CommitTaxonomy, GetTaxonomyCommitData and RollBackTaxonomy, so writer and taxonomy
        /// commits keep separate strings.
        /// </summary>
        public const string PrepareCommit = "PrepareCommit";
        public const string SetCommitData = "SetCommitData";
        public const string GetCommitData = "GetCommitData";
        public const string Commit = "Commit";
        public const string HasUncommittedChanges = "HasUncommittedChanges";
        public const string Flush = "Flush";
        public const string RamSizeInBytes = "RamSizeInBytes";
        public const string NumRamDocs = "NumRamDocs";
        public const string Merge = "Merge";
        public const string MergeFinish = "MergeFinish";
        public const string SegString = "SegString";
        public const string GetKeepFullyDeletedSegments = "GetKeepFullyDeletedSegments";
        public const string SetKeepFullyDeletedSegments = "SetKeepFullyDeletedSegments";
        public const string IsLocked = "IsLocked";
        public const string Unlock = "Unlock";
        public const string GetIsClosed = "GetIsClosed";
        public const string DeleteUnusedFiles = "DeleteUnusedFiles";
        public const string GetIsWritingComplete = "GetIsWritingComplete";
        /// <summary>
        /// WriteDocsToIndex and UpdateDocsToIndex are separate values from WriteToIndex and
        /// UpdateToIndex at the top.
        /// </summary>
        public const string WriteDocsToIndex = "WriteDocsToIndex";
        public const string UpdateDocsToIndex = "UpdateDocsToIndex";
        public const string WriteSpatialDocumentToIndex = "WriteSpatialDocumentToIndex";
        public const string WriteSpatialDocumentsToIndex = "WriteSpatialDocumentsToIndex";
        /// <summary>
        /// SetExecuteSync and GetExecuteSync form a get and set pair under the writer heading.
        /// </summary>
        public const string SetExecuteSync = "SetExecuteSync";
        public const string GetExecuteSync = "GetExecuteSync";

        //SetLockFactory
        public const string SetLockFactory = "SetLockFactory";
        /// <summary>
        /// Headings only group the declarations; the values themselves carry no group prefix.
        /// </summary>
        public const string ListAll = "ListAll";
        public const string FileExists = "FileExists";
        public const string FileLength = "FileLength";
        public const string DeleteFile = "DeleteFile";
        /// <summary>
        /// DeleteIndex, DeleteFile, DeleteAll and DeleteDocuments are four distinct values.
        /// </summary>
        public const string DeleteIndex = "DeleteIndex";
        public const string Sync = "Sync";
        public const string GetLockID = "GetLockID";
        public const string DisposeDirectory = "DisposeDirectory";
        /// <summary>
        /// The ToString variants differ by type: NDToString, SDRToString, CompReaderToString and
        /// SearcherToString are all different values.
        /// </summary>
        public const string NDToString = "NDToString";
        public const string ClearLock = "ClearLock";

        //Async Readerclosed
        public const string AddReaderClosedListener = "AddReaderClosedListener";
        public const string RemoveReaderClosedListener = "RemoveReaderClosedListener";

        public const string RegisterParentReader = "RegisterParentReader";

        //IndexReader Methods:
        public const string IncRef = "IncRef";
        public const string GetRefCount = "GetRefCount";
        public const string TryIncRef = "TryIncRef";
        public const string DecRef = "DecRef";
        public const string ReaderEquals = "ReaderEquals";
        /// <summary>
        /// OpenDirectoryReader, OpenStandardDirectoryReader and the taxonomy reader's OpenIfChanged
        /// are distinct values.
        /// </summary>
        public const string OpenDirectoryReader = "OpenDirectoryReader";
        public const string GetTermVectors = "GetTermVectors";
        public const string NumDocs = "NumDocs";
        public const string MaxDoc = "MaxDoc";
        /// <summary>
        /// Same value as WriterNumDeletedDocs; code that compares the string sees both as one name.
        /// </summary>
        public const string ReaderNumDeletedDocs = "NumDeletedDocs";
        /// <summary>
        /// Document, Doc, Documents and SearcherDocument are four different values.
        /// </summary>
        public const string Document = "Document";
        public const string HasDeletions = "HasDeletions";
        public const string DisposeReader = "DisposeReader";
        public const string DoClose = "DoClose";
        /// <summary>
        /// Context, GetContext, AtomicReaderGetContext and GetAtomicContext are four distinct
        /// values.
        /// </summary>
        public const string Context = "Context";
        public const string Leaves = "Leaves";
        public const string CoreCacheKey = "CoreCacheKey";
        public const string CombinedCoreAndDeletesKey = "CombinedCoreAndDeletesKey";

		/// <summary>
		/// DocFreq and TotalTermFreq stand apart from the Get-prefixed statistics below, which have
		/// their own values, such as GetSumDocFreq.
		/// </summary>
		public const string DocFreq = "DocFreq";
		public const string TotalTermFreq = "TotalTermFreq";

		public const string GetSumDocFreq = "GetSumDocFreq";
		public const string GetDocCount = "GetDocCount";
		public const string GetSumTotalTermFreq = "GetSumTotalTermFreq";
		public const string GetNumDeletedDocs = "GetNumDeletedDocs";
		public const string GetLeaves = "GetLeaves";
		public const string GetCoreCacheKey = "GetCoreCacheKey";
		public const string GetCombinedCoreAndDeletesKey = "GetCombinedCoreAndDeletesKey";
		/// <summary>
		/// Despite its Get prefix, the value is "HasDeletions", equal to HasDeletions above.
		/// </summary>
		public const string GetHasDeletions = "HasDeletions";
		public const string GetContext = "GetContext";

        /// <summary>
        /// Differs from SurrogateDefaultSortedSetDocValuesReaderStateDispose at the end of the
        /// struct only by that value's extra prefix.
        /// </summary>
        public const string DefaultSortedSetDocValuesReaderStateDispose = "DefaultSortedSetDocValuesReaderStateDispose";
		public const string SDRToString = "SDRToString";


		#region DirectoryReader
		public const string IsCurrent = "IsCurrent";
		public const string GetIndexCommit = "GetIndexCommit";
		public const string OpenStandardDirectoryReader = "OpenStandardDirectoryReader";
        #endregion

        #region IndexReaderContext
        public const string GetVersion = "GetVersion";
        public const string CompReaderToString = "CompReaderToString";
        #endregion

        #region AtomicReader
        public const string HasNorms = "HasNorms";
        public const string GetTerms = "GetTerms";
        #endregion

        #region TermsResult
        public const string GetTermDocsEnum = "GetTermDocsEnum";
        public const string GetTermPositionsEnum = "GetTermPositionsEnum";
		#endregion
		public const string AtomicReaderGetContext = "AtomicReaderGetContext";
		public const string GetAtomicContext = "GetAtomicContext";

        public const string ListCommits = "ListCommits";
        public const string IndexExists = "IndexExists";
        /// <summary>
        /// DefaultSimilarity sits outside the Search region, apart from GetSimilarity and
        /// SetSimilarity.
        /// </summary>
        public const string DefaultSimilarity = "DefaultSimilarity";

        #region Search
        public const string GetIndexReader = "GetIndexReader";
        public const string Doc = "Doc";
        public const string SearcherDocument = "SearcherDocument";
        public const string GetSimilarity = "GetSimilarity";
        public const string SetSimilarity = "SetSimilarity";
        public const string SearchAfter = "SearchAfter";
        /// <summary>
        /// Search, SearchAfter, FacetsCollectorSearch and DrillSidewaysResultSearch are separate
        /// values.
        /// </summary>
        public const string Search = "Search";
        public const string Rewrite = "Rewrite";
        public const string Explain = "Explain";
        public const string CreateNormalizedWeight = "CreateNormalizedWeight";
        public const string GetTopReaderContext = "GetTopReaderContext";
        public const string SearcherToString = "SearcherToString";
        public const string TermStatistics = "TermStatistics";
        public const string CollectionStatistics = "CollectionStatistics";
        #endregion

        public const string WrapFilter = "WrapFilter";
        public const string Slices = "Slices";
        public const string Documents = "Documents";
        /// <summary>
        /// Most dispose names differ by type: DisposeWriter, DisposeDirectory, DisposeReader,
        /// DisposeSearcher, DisposeTaxonomyWriter, FacetsDispose and DrillSidewaysDispose are
        /// distinct, but some facet and taxonomy entries below share values.
        /// </summary>
        public const string DisposeSearcher = "DisposeSearcher";
        /// <summary>
        /// Each of these three values equals its constant's name.
        /// </summary>
        public const string GetConfiguredNodesList = "GetConfiguredNodesList";
        public const string GetClusterIPMap = "GetClusterIPMap";
        public const string FinalizeStateTransfer = "FinalizeStateTransfer";

        //Taxonomy
        public const string TaxoWriterAddCategory = "AddCategory";
        /// <summary>
        /// Taxonomy writer values drop the TaxoWriter prefix; for example, TaxoWriterCommit is
        /// "CommitTaxonomy" and TaxoWriterAddCategory is "AddCategory", so both sides must agree on
        /// the value, not the constant name.
        /// </summary>
        public const string TaxoWriterAddTaxonomy = "AddTaxonomy";
        public const string TaxoWriterDispose = "DisposeTaxonomyWriter";
        public const string TaxoWriterCommit = "CommitTaxonomy";
		public const string TaxoWriterPrepareCommit = "PrepareTaxonomyCommit";
		public const string TaxoWriterSetCommitTaxonomyData = "SetCommitTaxonomyData";
        public const string TaxoWriterRollBackTaxonomy = "RollBackTaxonomy";
        public const string TaxoWriterReplaceTaxonomy = "ReplaceTaxonomy";
        public const string TaxoWriterSetCacheMissesUntilFill = "SetCacheMissesUntilFill";
        public const string TaxoWriterGetTaxonomyCommitData = "GetTaxonomyCommitData";
        public const string TaxoWriterAddTaxonomyDocument = "AddTaxonomyDocument";
        public const string TaxoWriterAddTaxonomyDocuments = "AddTaxonomyDocuments";
        /// <summary>
        /// TaxoWriterCount keeps its prefix in the value, so it stays apart from TaxoReaderCount.
        /// </summary>
        public const string TaxoWriterCount = "TaxoWriterCount";

        //Taxonomy Facet
        public const string FacetsConfigSetHierarchical = "SetHierarchical";
        /// <summary>
        /// Facets-config values drop the FacetsConfig prefix; for example,
        /// FacetsConfigSetMultiValued is "SetMultiValued".
        /// </summary>
        public const string FacetsConfigSetMultiValued = "SetMultiValued";
        public const string FacetsConfigSetRequireDimCount = "SetRequireDimCount";
        public const string FacetsConfigSetIndexFieldName = "SetIndexFieldName";
        public const string FacetsConfigGetDimConfig = "GetDimConfig";
        public const string FacetsConfigDimConfigs = "DimConfigs";
        /// <summary>
        /// The value "DisposeFacetsConfig" is shared with FacetsCollectorDispose, so the two
        /// dispose names compare equal.
        /// </summary>
        public const string FacetsConfigDispose = "DisposeFacetsConfig";

        /// <summary>
        /// The value "DisposeReader" is the same as DisposeReader in the reader group.
        /// </summary>
        public const string TaxoReaderDisposeReader = "DisposeReader";
        public const string TaxoReaderCount = "TaxoReaderCount";
        /// <summary>
        /// The value is "SetCacheSize", distinct from the taxonomy writer's
        /// "SetCacheMissesUntilFill".
        /// </summary>
        public const string TaxoReaderSetCacheSize = "SetCacheSize";
        public const string TaxoReaderOpenIfChanged = "OpenIfChanged";

        //FacetsCollector
        public const string FacetsCollectorDispose = "DisposeFacetsConfig";
        /// <summary>
        /// Collector values drop the prefix: SetNextReader, SetScorer and Collect.
        /// </summary>
        public const string FacetsCollectorSetNextReader = "SetNextReader";
        public const string FacetsCollectorSetScorer = "SetScorer";
        public const string FacetsCollectorCollect = "Collect";

        /// <summary>
        /// This one keeps the FacetsCollector prefix in its value.
        /// </summary>
        public const string FacetsCollectorSearch = "FacetsCollectorSearch";

        //Facets,
        public const string FacetsDispose = "FacetsDispose";
        /// <summary>
        /// Facets query values are unprefixed, while FacetsDispose keeps its prefix.
        /// </summary>
        public const string FacetsGetTopChildren = "GetTopChildren";
        public const string FacetsGetSpecificValue = "GetSpecificValue";
        public const string FacetsGetAllDims = "GetAllDims";
        /// <summary>
        /// DrillSideways values keep the type name, as in "DrillSidewaysDispose" and
        /// "DrillSidewaysResultSearch".
        /// </summary>
        public const string DrillSidewaysDispose = "DrillSidewaysDispose";
        public const string DrillSidewaysResultSearch = "DrillSidewaysResultSearch";

        /// <summary>
        /// The value repeats the constant name in full.
        /// </summary>
        public const string SurrogateDefaultSortedSetDocValuesReaderStateDispose = "SurrogateDefaultSortedSetDocValuesReaderStateDispose";
    }
}
