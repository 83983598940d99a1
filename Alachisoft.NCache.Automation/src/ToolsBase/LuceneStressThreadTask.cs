/*
 * Runs a Lucene stress test against an index that is stored in the cache through NCacheDirectory.
 * Each DoTest call opens the directory and an IndexWriter, indexes generated products tagged with
 * this task's own instance id, and then runs term, fuzzy and parsed queries again and again
 * through a reader and searcher that are built lazily. At each reporting interval it writes the
 * running query count. Failures raise the inherited error counter and can set the adapter's
 * terminate flag. Dispose deletes only the documents carrying this task's instance id, then closes
 * the writer, directory, searcher, reader and cache.
 */
using System;
using System.Collections.Generic;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Util;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Documents;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Client;
using Lucene.Net.Store;
using System.Linq;
using System.IO;
using WinDirectory = Lucene.Net.Store.NCacheDirectory;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsBase
{
internal class LuceneStressThreadTask : StressThreadTask
{
    const LuceneVersion AppLuceneVersion = LuceneVersion.LUCENE_48;
    /// <summary>
    /// One analyzer serves both indexing and QueryParser, so parsed query text is tokenized and
    /// lowercased the same way the indexed fields were.
    /// </summary>
    readonly Analyzer _analyzer = new Lucene.Net.Analysis.Standard.StandardAnalyzer(LuceneVersion.LUCENE_48);

    private string _indexName;
    private WinDirectory _luceneIndexDirectory;
    private IndexWriter _writer;
    private IndexReader _reader;
    private IndexSearcher _searcher;
    private List<string> _misspelledcategories = new List<string>();
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which StandardAnalyzer keeps as a single
    /// token. That lets the unanalyzed TermQuery in Dispose match this task's documents and no
    /// others.
    /// </summary>
    private string _instanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Counts every search and every stored-document load, not only searches, and is what the
    /// periodic report prints.
    /// </summary>
    private int noOfQueries = 0;
    /// <summary>
    /// Serves both as the product count to index when no loop count is given and as the hit limit
    /// for every search.
    /// </summary>
    private int noOfDocs = 5000;
    private object _mutex = new Object();

    public LuceneStressThreadTask(ICache cache, int totalLoopCount, int testCaseIterations, int testCaseIterationDelay, int getsPerIteration, int updatesPerIteration, int dataSize, int expiration, int threadCount, int reportingInterval, int threadIndex, IOutputConsole outputProvider, PowerShellAdapter adapter)
   : base(cache, totalLoopCount, testCaseIterations, testCaseIterationDelay, getsPerIteration, updatesPerIteration, dataSize, expiration, threadCount, reportingInterval, threadIndex, outputProvider, adapter)
    {
        //Stress Test Related Variables
        _misspelledcategories.Add("Beeeverages");
        // These three names are the terms that RunMultipleFuzzyQueries searches for on every pass.
        _misspelledcategories.Add("Saefood");
        _misspelledcategories.Add("Meet");
    }

    /// <summary>
    /// This is the base method that is called by the thread. 
    /// This function should perform one iteration of the test, in addition to
    /// gathering timing statistics.
    /// </summary>
    public override void DoTest()
    {
        try
        {
            DoLuceneTest();
        }
        catch (Alachisoft.NCache.Runtime.Exceptions.OperationFailedException exc)
        {
            // Only this error code is rethrown to the caller. Any other OperationFailedException
            // ends the test pass silently.
            if(exc.ErrorCode==17509)
            {
                throw;
            }
           
        }
        catch (Exception err)
        {
            // When the message says PowerShell writes are not allowed from this thread, the error
            // is not written through the adapter, since that write would hit the same restriction.
            // Only the terminate flag is set.
            if (err.Message != null && err.Message.Contains("The WriteObject and WriteError methods cannot be called from outside the overrides of the BeginProcessing, ProcessRecord, and EndProcessing methods, and they can only be called from within the same thread. Validate that the cmdlet makes these calls correctly, or contact Microsoft Customer Support Services."))
            {
                _adapter.TerminateThreads = true;
            }
            else
            {
                _adapter.WriteObject("LuceneStressTest() Exception: " + err.ToString() + "\n");
                _adapter.TerminateThreads = true;
            }
        }
    }

   

    private void DoLuceneTest()
    {
        InitializeLucene();
        // A positive loop count sets both the number of indexed documents and the number of query
        // passes. For example, 2000 means 2000 products and 2000 passes.
        if (_totalLoopCount > 0)
        {
            noOfDocs = _totalLoopCount;
        }
        BuildIndex(noOfDocs);

        //Indefinite loop
        if (_totalLoopCount <= 0)
        {
            long index = 0;
            // Nothing in this loop body breaks out of it. Errors from ExecuteQueries are caught
            // inside that method.
            while (true)
            {
                ExecuteQueries();

                // The counter restarts at 1 and is then incremented. With an interval of 3, the
                // first report comes on the fourth pass and each later one every second pass.
                if (index >= _reportingInterval)
                {
                    try
                    {
                        // Just do something simple to be able to catch exceptions...
                        long count = _cache.Count;
                        _adapter.WriteObject(DateTime.Now.ToString() + ": Number of Queries Executed: " + noOfQueries.ToString());
                        index = 1;
                    }
                    catch (Exception err)
                    {
                        _adapter.WriteObject("LuceneStressTest() Exception: " + err.ToString() + "\n");
                        numErrors++;
                        if (numErrors > maxErrors)
                        {
                            _adapter.TerminateThreads = true;
                        }
                    }
                }

                
                index++;

            }

        }
        else
        {
            long reportIndex = 0;
            // Loop for the given number of iterations.
            for (long index = 0; index < _totalLoopCount; index++)
            {
                ExecuteQueries();
                // Uses the same report counter scheme as the indefinite loop, but stops after
                // exactly _totalLoopCount passes.
                if (reportIndex >= _reportingInterval)
                {
                    try
                    {
                        // Just do something simple to be able to catch exceptions...
                        long count = _cache.Count;
                        _adapter.WriteObject(DateTime.Now.ToString() + ":  Number of Queries Executed: " + noOfQueries.ToString());
                        reportIndex = 1;
                    }
                    catch (Exception err)
                    {
                        _adapter.WriteObject("LuceneStressTest() Exception: " + err.ToString() + "\n");
                        numErrors++;
                        if (numErrors > maxErrors)
                        {
                            _adapter.TerminateThreads = true;
                        }
                    }
                }

                reportIndex++;
             
            }

        }
    }

    private void InitializeLucene()
    {
        _indexName = "StressTestIndex";

        // CacheId comes from the base task, and the index name is fixed. Every task on the same
        // cache therefore writes into one shared index, which is why documents carry an instance
        // id.
        _luceneIndexDirectory = WinDirectory.Open(CacheId, _indexName);

        // The writer must exist before BuildIndex and GetReaderAndSearcher, both of which use it.
        _writer = new IndexWriter((Lucene.Net.Store.Directory)_luceneIndexDirectory, new IndexWriterConfig(AppLuceneVersion, _analyzer));
    }

    private void BuildIndex(int numberOfDocs)
    {
        DataBuilder data = new DataBuilder(this._instanceId);
        IEnumerable<Product> products = data.FetchProducts(numberOfDocs);
        int count = 0;
        foreach (var product in products)
        {
            try
            {
                Document luceneDocument = new Document
            {
                            new TextField("Name", product.Name, Field.Store.NO),
                            new TextField("Category", product.Category, Field.Store.NO),
                            new TextField("Description", product.Description, Field.Store.NO),
                            new TextField("InstanceId", product.InstanceId, Field.Store.NO),
            };
               _writer.AddDocument(luceneDocument);
                count++;

                // Commits in batches of 5000 added documents. With 12000 products, commits happen
                // after 5000 and 10000, and the final commit below covers the last 2000. A failed
                // AddDocument does not advance the count.
                if (count >= 5000)
                {
                    _writer.Commit();
                    count = 0;
                }
            }
            catch (Exception err)
            {
                _adapter.WriteObject("Lucene Error: Exception: " + err.ToString() + "\n");
                numErrors++;
                if (numErrors > maxErrors)
                {
                    _adapter.TerminateThreads = true;
                }

            }
        }


        // Clears errors counted while indexing, so the query phase starts with its full error
        // allowance.
        numErrors = 0;


        try
        {
            // Commits the leftover partial batch. A failure here is ignored.
            if (count > 0)
            {
                _writer.Commit();
            }
        }
        catch ( Exception exc)
        {
           
        }

    }

    private void GetReaderAndSearcher()
    {
        if (_reader == null)
        {
            // Gets a near-real-time reader from the writer with deletes applied, so it sees
            // everything added so far. Reader and searcher are then reused on later passes until
            // the catch in ExecuteQueries clears them.
            _reader = _writer.GetReader(true);
        }

        if (_searcher == null)
        {
            _searcher = new IndexSearcher(_reader);
        }
      
    }

    private void ExecuteQueries()
    {
        try
        {
            GetReaderAndSearcher();

            IndexReader reader = _reader;
            IndexSearcher searcher = _searcher;

            reader.AllowPartialResults = true;

            // TermQuery does not analyze its text. The term must be lowercase to match tokens that
            // StandardAnalyzer lowercased when indexing.
            Lucene.Net.Search.Query query = new TermQuery(new Term("Name", "tofu"));
            searcher.Search(query, noOfDocs);
            noOfQueries++;

            RunMultipleFuzzyQueries(searcher, reader);

            // QueryParser runs the text through the analyzer, giving the terms "soft" and "drinks"
            // in the Description field, combined with the parser's default OR.
            query = new QueryParser(AppLuceneVersion, "Description", _analyzer).Parse("Soft Drinks");
            TopDocs results = searcher.Search(query, noOfDocs);
            noOfQueries++;

            Random rnd = new Random();
           
            // iterate over results and do something with them...
            for (int j = 0; j < results.ScoreDocs.Length; j++)
            {                
                // Each pass loads a randomly chosen hit rather than the j-th one. The number of
                // loads still equals the number of hits returned.
                ScoreDoc score = results.ScoreDocs[rnd.Next(0, results.ScoreDocs.Length - 1)];
                reader.Document(score.Doc);
                noOfQueries++;
            }

          
        }
        catch (Exception exc)
        {
            // On a lost reader state, reader and searcher are disposed and set to null so the next
            // GetReaderAndSearcher call rebuilds them. The error is still written and counted
            // below.
            if (exc.Message.Contains("The reader state has been lost"))
            {
                try
                {
                    _searcher.Dispose();
                    _reader.Dispose();
                    
                }
                catch (Exception)
                {
                    
                }
                _searcher = null;
                _reader = null;               
            }

            _adapter.WriteObject("Lucene Error: Exception: " + exc.ToString() + "\n");
            numErrors++;
            if (numErrors > maxErrors)
            {
                _adapter.TerminateThreads = true;
            }

        }
    }

    private void RunMultipleFuzzyQueries(IndexSearcher searcher, IndexReader reader)
    {
        //Fuzzy search with 3 different queries
        foreach (string misspelled in _misspelledcategories)
        {
            // The term is used exactly as given, without analysis, and matched against Category
            // tokens by edit distance.
            Lucene.Net.Search.Query fuzzyQuery = new FuzzyQuery(new Term("Category", misspelled));
            TopDocs fuzzyResults = searcher.Search(fuzzyQuery, noOfDocs);
           
            Random rnd = new Random();
            for (int j = 0; j < fuzzyResults.ScoreDocs.Length; j++)
            {
                ScoreDoc score = fuzzyResults.ScoreDocs[rnd.Next(0, fuzzyResults.ScoreDocs.Length - 1)];
                reader.Document(score.Doc);
                noOfQueries++;
            }

        }

    }

    public override void Dispose()
    {
        try
        {
            string field = "InstanceId";
            string value = _instanceId;
            Term termInstanceId = new Term(field, value);

            // Deletes only documents whose InstanceId token equals this task's id, leaving other
            // tasks' data in the shared index. The commit must come before the writer is disposed
            // for the deletion to persist.
            _writer.DeleteDocuments(new Lucene.Net.Search.TermQuery(termInstanceId));
            _writer.Commit();
            _writer.Dispose();

            // for disposing NCacheDirectory
            _luceneIndexDirectory.Dispose();
            _searcher?.Dispose();
            _reader?.Dispose();
            // Any exception in these steps is ignored and skips the disposals that follow it.
            _cache?.Dispose();
        }
        catch ( Exception exc) { }
    }
}
}
