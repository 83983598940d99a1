/*
 * Gets the on-disk files of one bucket of an index ready to be sent during state transfer and
 * hands them out one file at a time. Prepare runs once: it halts writes to the bucket, commits
 * pending changes, optionally marks the bucket to move and closes its writer, then lists the
 * bucket's folder as Segment entries and seals the bucket. GetIndexFile walks those segments and
 * moves each through ToBeTransfered, UnderTransfer and Transfered. Operations logged while the
 * bucket is halted are collected once through GetOperationLog. Dispose releases the segments and,
 * when data is being moved, closes the bucket on the directory.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Extensibility;
using Alachisoft.NCache.Extensibility.Module.StateTransfer;
using Alachisoft.NCache.Extensibility.Module.StateTransfer.LoggedOperation;
using Alachisoft.NCache.Common.Module.Dom;
using Lucene.Net.Index;
namespace Alachisoft.NCache.LuceneCachingModule
{
    internal class IndexBucket : IDisposable
    {
        private string _id = string.Empty;
        private long _totalSize;
        private string _path = string.Empty;
        /// <summary>
        /// Defaults to 50 KB (51200 bytes), but the constructor always replaces it with the
        /// bufferSize it is given.
        /// </summary>
        private int _bufferSize = 1024 * 50;
        private Alachisoft.NCache.Common.Module.Dom.Index _index;
        private int _bucketId;
        private byte _status;
        private LockBucketInfo _lockBucketInfo;
        private SurrogateIndexWriter _surrogateIndexWriter;
        private bool _committed = false;
        private bool _operationLoggingStopped;
        private bool _moveData;

        public bool Sealed { get; private set; }

        /// <summary>
        /// Keyed by segment file name. The table is synchronized, but the check-then-add and scan
        /// sequences still lock SyncRoot so they run as one step.
        /// </summary>
        Hashtable _indexFiles = Hashtable.Synchronized(new Hashtable());

        #region Properties

        internal SurrogateIndexWriter SurrogateIndexWriter
        {
            get { return _surrogateIndexWriter; }
            set { _surrogateIndexWriter = value; }
        }
        internal bool Committed
        {
            get { return _committed; }
            set { _committed = value; }
        }

        internal long TotalSize
        {
            get { return _totalSize; }
            set { _totalSize = value; }
        }

        internal int BucketId
        {
            get { return _bucketId; }
        }

        internal Alachisoft.NCache.Common.Module.Dom.Index Index
        {
            get { return _index; }
            set { _index = value; }
        }

        internal byte Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        internal string Id
        {
            get
            {
                return _id;
            }
        }

        internal bool IsTaxoWriter
        {
            get { return SurrogateTaxoWriter != null; }
        }

        #endregion

        internal IndexBucket(string id, string indexDataPath, Alachisoft.NCache.Common.Module.Dom.Index index, int bufferSize, int bucketId)
        {
            _id = id;
            _bufferSize = bufferSize;
            _index = index;
            // The bucket's folder is the data path, then the index's own path, then the bucket id;
            // for example "data", "books" and "7" combine to data/books/7.
            _path = System.IO.Path.Combine(indexDataPath, _index.Path, _id);
            _bucketId = bucketId;
        }

        internal void AddIndexFile(Segment segment)
        {
            try
            {
                lock (_indexFiles.SyncRoot)
                {
                    // A repeated file name is ignored, so the first segment registered under a
                    // name is kept.
                    if (!_indexFiles.ContainsKey(segment.FileName))
                    {
                        _indexFiles.Add(segment.FileName, segment);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A named segment that is still UnderTransfer is returned as is while the receiver has not
        /// fully received it, so the same file keeps being sent. Otherwise the scan takes pending
        /// segments in hashtable order. A segment the receiver reports as fully received, or whose
        /// file no longer exists, is marked Transfered and skipped. The first other pending segment
        /// is marked UnderTransfer and returned. If the scan ends without returning, the result is
        /// the last pending entry it visited, now Transfered, or null if nothing was pending.
        /// </summary>
        internal Segment GetIndexFile(string segmentName = null, bool receiverFullyReceived = false)
        {
            Segment segment = null;
            lock (_indexFiles.SyncRoot)
            {
                if(!string.IsNullOrEmpty(segmentName) && !receiverFullyReceived)
                {
                    if(_indexFiles.ContainsKey(segmentName))
                    {
                        Segment fileSegment = (Segment)_indexFiles[segmentName];
                        if(fileSegment.SegmentTransferStatus == SegmentTransferStatus.UnderTransfer)
                        {
                            return fileSegment;
                        }
                    }
                }
                IDictionaryEnumerator segments = _indexFiles.GetEnumerator();
                while (segments.MoveNext())
                {
                    if (segments.Value != null)
                    {
                        Segment iSegment = (Segment)segments.Value;
                        if (iSegment.SegmentTransferStatus == SegmentTransferStatus.ToBeTransfered || iSegment.SegmentTransferStatus == SegmentTransferStatus.UnderTransfer)
                        {
                            segment = iSegment;
                            if (segment.FileName == segmentName && receiverFullyReceived)
                            {
                                segment.SegmentTransferStatus = SegmentTransferStatus.Transfered;
                            }
                            else if (!File.Exists(iSegment.FileFullName))
                            {
                                segment.SegmentTransferStatus = SegmentTransferStatus.Transfered;
                            }
                            else
                            {
                                iSegment.SegmentTransferStatus = SegmentTransferStatus.UnderTransfer;
                                return segment;
                            }
                        }
                    }
                }
                return segment;
            }
        }

        /// <summary>
        /// Static, so listing and deleting bucket folders is serialized across every IndexBucket in
        /// the process, not per instance.
        /// </summary>
        static object _lock = new object();
        public void CompileIndexFileList()
        {
            try
            {
                lock (_lock)
                {

                    if (System.IO.Directory.Exists(_path))
                    {
                        string[] files = System.IO.Directory.GetFiles(_path, "*");
                        foreach (string file in files)
                        {
                            FileInfo fileInfo = new FileInfo(file);


                            //NOTE: Lock files should not be transfered.
                            if (fileInfo.Name.Contains("lock")) continue;
                            Segment remoteHandle = new Segment(fileInfo.Name, fileInfo.FullName, _bufferSize, IsTaxoWriter);

                            // Adds each listed file's byte length to the running total. Names
                            // containing "lock" anywhere are skipped before this point.
                            TotalSize += fileInfo.Length;
                            AddIndexFile(remoteHandle);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        /// <summary>
        /// Runs only while the bucket is uncommitted, so later calls do nothing. The order matters:
        /// writes are halted first so nothing changes during the commit. When moving, the writer is
        /// closed before the folder is listed so the listed files are final.
        /// </summary>
        internal void Prepare(bool moveData)
        {
            _moveData = moveData;
            if (!_committed)
            {
                HaltOperation();
                CommitUnCommittedChanges(this._bucketId);
                if (moveData)
                {
                    _surrogateIndexWriter.SurrogateNCacheDirectory.MarkBucketToMove(this._bucketId);
                    _surrogateIndexWriter.CloseWriter(this._bucketId);
                }

                CompileIndexFileList();
                _committed = true;
                Sealed = true;
            }
        }

        /// <summary>
        /// Deletes the bucket's folder and everything in it, under the same static lock that
        /// CompileIndexFileList uses.
        /// </summary>
        internal void RemoveAll()
        {
            lock (_lock)
            {
            DirectoryInfo dir = new DirectoryInfo(_path);
            if (dir.Exists)
            {
                dir.Delete(true);
            }
        }
        }

        internal void DeleteWriter()
        {
            if (_surrogateIndexWriter != null)
            {
                _surrogateIndexWriter.DeleteBucketData(_bucketId, _path);
            }
        }

        internal void DeleteTaxoWriter()
        {
            if (SurrogateTaxoWriter != null)
            {
                SurrogateTaxoWriter.DeleteBucketData(_bucketId);
            }
        }

        /// <summary>
        /// this will halt operation for particular bucket id.
        /// </summary>
        internal void HaltOperation()
        {
            // The lock info is kept in _lockBucketInfo so that GetOperationLog can later read the
            // operations logged while the bucket is halted.
            _lockBucketInfo = new LockBucketInfo(_bucketId, _index.Name, 2);

            if(_surrogateIndexWriter != null && _lockBucketInfo != null)
            {
                _surrogateIndexWriter.HaltOperationForParticularBucket(_lockBucketInfo);
            }
        }

        /// <summary>
        /// Does nothing once the bucket is committed, so calling it after Prepare does not commit
        /// twice.
        /// </summary>
        internal void CommitUnCommittedChanges(int bucketId)
        {
            if (!_committed)
            {
                if (_surrogateIndexWriter != null)
                {
                    _surrogateIndexWriter.CommitBeforeStateTransfer(bucketId);
                }
            }
        }

        /// <summary>
        /// Returns the logged operations only once. The first call, made after HaltOperation, sets
        /// the status to SendAllData, and later calls return null. It also returns null when no
        /// operations were logged, or when HaltOperation never ran, in which case the status is
        /// left unchanged.
        /// </summary>
        internal ArrayList GetOperationLog()
        {
            ArrayList operationLogList = null;
            try
            {
                if (_lockBucketInfo != null && _status != BucketInternalStatus.SendAllData)
                {
                    ClusteredList<ModuleLoggedOperation> logList = _lockBucketInfo.GetOperationLogList;
                    if (logList != null && logList.Count > 0)
                    {
                        operationLogList = new ArrayList();
                        lock (operationLogList.SyncRoot)
                        {
                            foreach (ModuleLoggedOperation logData in logList)
                            {
                                operationLogList.Add(logData);
                            }
                        }
                    }
                    _status = BucketInternalStatus.SendAllData;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return operationLogList;
        }

        internal void StopLoggingOperations()
        {
            // The flag ensures the writer is told to stop logging at most once per bucket.
            if(_surrogateIndexWriter != null && !_operationLoggingStopped)
            {
                _surrogateIndexWriter.StopLoggingOperation(_bucketId);
                _operationLoggingStopped = true;
            }
        }

        public void Dispose()
        {
            if (_indexFiles != null)
            {
                foreach (DictionaryEntry file in _indexFiles)
                {
                    var segment = file.Value as Segment;
                    segment.Dispose();
                }
                _indexFiles.Clear();
            }
            // Only a bucket prepared with moveData has been marked to move, so only that case
            // closes the bucket on the directory.
            if (_moveData)
                this._surrogateIndexWriter.SurrogateNCacheDirectory.CloseBucket(this._bucketId);
        }

        internal void UnlockWriter()
        {
            this._surrogateIndexWriter.UnlockWriter(_bucketId);
        }

        internal bool SendAllOpLogged
        {
            get
            {
                // Becomes true once GetOperationLog has handed out the log; the Status setter can
                // also set it.
                return _status == BucketInternalStatus.SendAllData ? true : false;
            }
        }
        public bool OperationLoggingStopped
        {
            get
            {
                return _operationLoggingStopped;
            }
            internal set
            {
                _operationLoggingStopped = value;
            }
        }

        public global::Lucene.Net.Facet.Taxonomy.Directory.SurrogateDirectoryTaxonomyWriter SurrogateTaxoWriter { get; internal set; }

        internal void RemoveLockInfo()
        {
            _surrogateIndexWriter?.RemoveLockBucketInfo(_bucketId);
        }
    }

    /// <summary>
    /// Holds the status value that GetOperationLog sets and SendAllOpLogged tests for.
    /// </summary>
    internal class BucketInternalStatus
    {
        public const byte SendAllData = 100;
    }
}
