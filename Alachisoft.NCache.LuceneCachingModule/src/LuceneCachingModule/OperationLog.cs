/*
 * Buffers module operations for one bucket, grouped by index name, so they can be replayed into
 * each index's writer later. EnqueueLoggedOperation creates an index's queue on first use, but
 * only if the object manager has a writer for that index. Otherwise the operation is not logged
 * and false is returned. EnqueueAllPendingOperationForExecution drains every queue in arrival
 * order into its writer.
 */
using Alachisoft.NCache.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Extensibility.Module.StateTransfer.LoggedOperation;
using Alachisoft.NCache.LuceneCachingModule;
using Lucene.Net.Index;
using Lucene.Net.Support;

namespace LuceneCachingModule
{
    class OperationLog
    {
        private IndexWriter _writer;
        private int _bucketId;
        private object _syncLock = new object();
        private LuceneServerObjectManager _objectManager;
        /// <summary>
        /// Holds one IndexOperationLog per index name and is only read or changed under _syncLock.
        /// </summary>
        private IDictionary<string, IndexOperationLog> _logs = new Dictionary<string, IndexOperationLog>();

        internal OperationLog(int bucketId, LuceneServerObjectManager objectManager)
        {
            _bucketId = bucketId;
            _objectManager = objectManager;
        }

        internal int BucketId
        {
            get
            {
                return _bucketId;
            }
            set
            {
                _bucketId = value;
            }
        }

        internal bool EnqueueLoggedOperation(ModuleOperation operation,string indexName)
        {
            try
            {
                IndexOperationLog iLog = null;
                // The lookup and the insert both run under _syncLock, and the insert checks again for
                // a log that another thread created first.
                lock (_syncLock)
                {
                    _logs.TryGetValue(indexName, out iLog);
                }
                if (iLog == null)
                {
                    // The writer is fetched outside the lock, so two threads may both fetch it,
                    // but only one log is kept for the name.
                    SurrogateIndexWriter surrogateIndexWriter = _objectManager.GetWriter(indexName);
                    if (surrogateIndexWriter != null)
                    {
                        lock (_syncLock)
                        {
                            if (!_logs.TryGetValue(indexName, out iLog))
                            {
                                iLog = new IndexOperationLog(surrogateIndexWriter,indexName);
                                _logs.Add(indexName,iLog);
                            }
                        }
                    }
                }
                if (iLog != null)
                {
                    // Queuing happens outside _syncLock. Ordering between concurrent callers is
                    // decided by the queue's own lock.
                    iLog.EnqueueIndexOperation(operation);
                    return true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            // Reached only when no writer exists for indexName; the operation is dropped.
            return false;
        }

        internal void EnqueueAllPendingOperationForExecution()
        {
            lock (_syncLock)
            {
                // Holding _syncLock stops new index logs from being added while the existing ones
                // are drained.
                foreach(KeyValuePair<string,IndexOperationLog> log in _logs)
                {
                    string indexName = log.Key;
                    IndexOperationLog iLog = log.Value;
                    iLog.AddPendingOperationToWriter();
                }
            }
        }
    }

    class IndexOperationLog
    {
        Queue _oplog = Queue.Synchronized(new Queue());
        private SurrogateIndexWriter _surrogateIndexWriter;
        string _indexName = string.Empty;


        internal IndexOperationLog(SurrogateIndexWriter surrogateIndexWriter,string indexName) 
        {
            _surrogateIndexWriter = surrogateIndexWriter;
            _indexName = indexName;
        }

        internal void EnqueueIndexOperation(ModuleOperation moduleOperation)
        {
            try
            {
                // Only Arguments, Method, OperationContext and Overload are carried into the
                // queued Operation.
                Operation operation = new Operation()
                {
                    Arguments = moduleOperation.Arguments,
                    Method = moduleOperation.Method,
                    OperationContext = moduleOperation.OperationContext,
                    Overload = moduleOperation.Overload
                };

                lock(_oplog.SyncRoot)
                {
                    _oplog.Enqueue(operation);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void AddPendingOperationToWriter()
        {
            try
            {
                lock(_oplog.SyncRoot)
                {
                    // Dequeues oldest first and holds the queue lock for the whole drain, so
                    // operations enqueued meanwhile wait and come after. If the writer throws, the
                    // operation already dequeued is not put back and the remaining ones stay
                    // queued.
                    while (_oplog.Count > 0)
                    {
                        Operation operation = (Operation)_oplog.Dequeue();
                        _surrogateIndexWriter.EnqueueLoggedOperation(operation);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
