/*
 * Splits a native Lucene index into a fixed number of bucket directories by running
 * MultiPassIndexSplitter on a background task, then watching the split directory until that many
 * subdirectories exist. Paths and the index name are copied at construction from a
 * DirectoryAndPathHandler, and that handler also supplies the live directory count on each poll.
 * SplitIndexes removes any earlier split, starts the task, writes cmdlet progress, and returns
 * true only when the count matches. It returns false on a mismatch or on any exception.
 * DeleteIndexSplit removes the split directory afterwards.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Lucene.Net.Index;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Runs the Lucene multi-pass splitter in the background and reports progress until the
    /// expected number of bucket directories exists.
    /// </summary>
    class DataSpliter
    {
        #region Properties
        readonly IOutputConsole OutputProvider;
        #region Paths and Directories
        readonly string userDefinedPath;
        readonly string indexSplitPath;
        #endregion
        #region Strings
        internal readonly string indexName;
        #endregion
        #endregion
        #region Get Set
        readonly ProgressReport _progressReport;

        int _totalBuckets;

        DirectoryAndPathHandler _directoryAndPathHandler;


        Cmdlet _cmdlet;
        #endregion
        #region Constructor & Destructor
        /// <summary>
        /// Path values are copied once here, but the directory count is read from the handler on
        /// every poll, so the handler must outlive this object.
        /// </summary>
        internal DataSpliter(IOutputConsole provider, DirectoryAndPathHandler directoryAndPathHandler, ProgressReport progressReport, int totalBuckets, Cmdlet cmdlet)
        {
            OutputProvider = provider;

            //Path Initialize
            userDefinedPath = directoryAndPathHandler.Path;
            indexSplitPath = directoryAndPathHandler.GetIndexSplitPath;
            indexName = directoryAndPathHandler.IndexName;
            _progressReport = progressReport;
            _totalBuckets = totalBuckets;
            _directoryAndPathHandler = directoryAndPathHandler;
            _cmdlet = cmdlet;
        }
        #endregion
        #region Methods

        internal bool SplitIndexes()
        {
            try
            {
                int numberOfDirectories = 0;
                var indexSplitDirectory = new DirectoryInfo(indexSplitPath);

                if (indexSplitDirectory.Exists)
                {
                    // A leftover split from an earlier run is deleted first; otherwise the
                    // directory count would reach the total before the new split is written.
                    indexSplitDirectory.Delete(true);
                }

                OutputProvider.WriteLine($"Native Lucene index splitting started at path {indexSplitPath}. ");

                // Example: with 4 buckets, Path C:\idx\orders and cache demo, the splitter gets
                // "-out C:\idx\orders\demoindex-split -num 4 C:\idx\orders -indexName orders".
                string[] arg = new string[] { "-out", indexSplitPath, "-num", _totalBuckets.ToString(), userDefinedPath, "-indexName", indexName };


               // Main runs on a thread-pool task so this thread stays free to poll and report. Any
               // exception thrown by Main stays inside the task until Wait is called below.
               var splitterTask= Task.Factory.StartNew(() => { MultiPassIndexSplitter.Main(arg.ToArray()); });

                ProgressRecord record = new ProgressRecord(3, "Index Splitting", "Converting native lucene index into distributed lucene index");

                // Polls every 5 s and ends when the directory count equals _totalBuckets
                // exactly, or stops once the splitter task has finished without producing that count.
                while (numberOfDirectories != _totalBuckets)
                {
                    // Completion is sampled before the count is read, so a task that finishes
                    // between the two reads is judged against a count taken after it finished.
                    bool splitterFinished = splitterTask.IsCompleted;
                    try
                    {
                        // Reading the count throws while the split directory does not exist yet.
                        // The empty catch absorbs that, and because the sleep is then skipped, the
                        // next poll follows at once.
                        numberOfDirectories = _directoryAndPathHandler.IndexDirectoryCount;
                        if (numberOfDirectories > 0)
                        {
                            // PercentComplete receives the raw directory count, so it matches a
                            // percentage only when there are 100 buckets.
                            record.PercentComplete = numberOfDirectories;
                        }

                        _cmdlet.WriteProgress(record);
                        Thread.Sleep(5000);
                    }
                    catch (Exception e)
                    {
                       
                    }

                    if (splitterFinished && numberOfDirectories != _totalBuckets)
                    {
                        // If the task faulted, Wait rethrows its exception as an
                        // AggregateException. Control then goes to the outer catch, which prints
                        // the full exception instead of the count message below.
                        splitterTask.Wait();
                        OutputProvider.WriteErrorLine($"Error: index split produced {numberOfDirectories} directories, expected {_totalBuckets}.");
                        return false;
                    }
                }

                // This line is reached only after the loop has seen exactly _totalBuckets
                // directories.
                OutputProvider.WriteLine("Native Lucene index split completed. Now proceed to next step of transferring to cache.");

                return true;
            }

            catch (Exception e)
            {
                OutputProvider.WriteErrorLine($"Error {e}");
                return false;
            }
        }

        /// <summary>
        /// Recursively deletes the split directory. Any failure, including a directory that is
        /// already gone, only prints an info line asking the user to delete it.
        /// </summary>
        internal void DeleteIndexSplit()
        {
            try
            {
                var directory = new DirectoryInfo(indexSplitPath);
                directory.Delete(true);
            }

            catch (Exception de)
            {
                OutputProvider.WriteLine("Info: Please delete the directory " + indexSplitPath);
            }

        }
        #endregion
    }
}
