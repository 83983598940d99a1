/*
 * A background worker repeatedly pulls expiration-hint dependencies from its pool under the pool's
 * shared Mutex and evaluates them through an ExtensibleDependencyProcessor. It periodically
 * removes the keys whose dependency changed. The worker alternates between an atomic batch, made
 * of single dependencies dequeued up to a configured count, and a bulk batch taken from the pool.
 * It sleeps on the Mutex when both queues are empty and no changed keys are waiting. Intialize
 * must run before Start, because Start does nothing until the thread exists; each batch is timed
 * so the pool can report slow work.
 */
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common;
using System;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    internal class DependencyProcessor<TProcess> where TProcess : ExpirationHint, ISizable
    {
        /// <summary>  Indicate whether the worker task is sleeping or not. </summary>
        private bool _workerWaiting = false;
        /// <summary>  Name assigned to this instance. </summary>
        public string Name = string.Empty;
        /// <summary>
        /// Static counter shared by processors of the same TProcess type, used to number worker
        /// thread names.
        /// </summary>
        private static int s_number = 0;

        private ILogger _ncacheLogger = null;

        /// <summary>
        /// Samples the duration of each processing batch; ProcessingTime exposes its Current value,
        /// which the pool compares against its maximum worker time.
        /// </summary>
        private HPTimeStats _processingTime = new HPTimeStats();
        private double? _avgTime;
        /// <summary> The main worker thread processing queue ops. </summary>
        private Thread _worker;
        private IDepdendencyProcessor _processDependency;
        private DependencyProcessorPool<TProcess> _parent;

        /// <summary>
        /// Selects which queue the next loop pass draws from; None means neither queue yielded
        /// work.
        /// </summary>
        private enum ProcessDependency
        {
            Atomic = 0,
            Bulk = 1,
            None = 2
        }

        /// <summary>
        /// Number of changed keys that must accumulate before RemoveExpiredKeys runs outside the
        /// reschedule path: with 9 changed keys the loop keeps processing, and at 10 they are
        /// removed.
        /// </summary>
        private int _threshold = 10;

        /// <summary>
        /// Determines if the worker thread is in progress or sleeping.
        /// </summary>
        public bool IsProcessing
        {
            get { return _workerWaiting == false; }
        }
        /// <summary>
        /// Returns the total time taken by the worker to scan a key.
        /// </summary>
        public double ProcessingTime
        {
            get { return _processingTime.Current; }
        }
        /// <summary>
        /// Returns the key that is being scanned.
        /// </summary>
        public object CurrentKeyProcessing
        {
            get { return _currentKeyProcessing; }
        }
        /// <summary>
        /// Maximum number of atomic dependencies gathered into one batch, read from service
        /// configuration when the processor is created.
        /// </summary>
        private int _thresholdAtomicGet = ServiceConfiguration.ExtensibleDependencyAtomicEvaluationThreshold;
        private object _currentKeyProcessing;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="logger"></param>
        public DependencyProcessor(DependencyProcessorPool<TProcess> parent, ILogger logger)
        {
            _parent = parent;
            _ncacheLogger = logger;
            //Default dependency processor.
            _processDependency = new ExtensibleDependencyProcessor(_parent.ExpirationManager, _parent.Context);
        }

        /// <summary>
        /// Initialize all requirements.
        /// </summary>
        public void Intialize()
        {
            #region [ Instantiate the worker threads ]
            // Successive processors are named ExtDependencyMgrWorker#0, #1 and so on.
            Name = "ExtDependencyMgrWorker#" + s_number++;
            _worker = new Thread(new ThreadStart(Run));
            // A background thread does not keep the process alive after foreground threads end.
            _worker.IsBackground = true;
            _worker.Name = Name;
            _worker.Priority = ThreadPriority.AboveNormal;
            #endregion
        }

        /// <summary> 
        /// Start the worker thread.
        /// </summary>
        public void Start()
        {
            // Does nothing if Intialize has not created the thread.
            if (_worker != null) 
                _worker.Start();
        }

        /// <summary>
        /// Worker thread run.
        /// </summary>
        private void Run()
        {
            try
            {
                bool reschedule = false;
                // The first pass tries the single-dependency queue.
                ProcessDependency processStatus = ProcessDependency.Atomic;
                IDictionary<object, TProcess> bulkWork = null;
                do
                {
                    TProcess dependency = default(TProcess);
                    object key = null;
                    // All queue reads and the wait happen under the pool's Mutex, the same object
                    // QueueUpdated pulses to wake sleeping workers.
                    lock (_parent.Mutex)
                    {
                        reschedule = false;
                        if (processStatus == ProcessDependency.Bulk)
                        {
                            // A bulk pass that finds no bulk work falls through to the atomic
                            // check in the same locked block.
                            if (!_parent.GetBulkDepdendencies(ref bulkWork))
                                processStatus = ProcessDependency.Atomic;
                        }
                        if (processStatus == ProcessDependency.Atomic)
                        {
                            // Initialize the cycle
                            if (_parent.GetDependency(out key, out dependency))
                            {
                                // Builds a fresh batch from the first dequeued item, then keeps
                                // dequeuing until the threshold is reached or the queue is empty;
                                // with a threshold of 5 and 3 items queued, the batch holds 3.
                                bulkWork = new Dictionary<object, TProcess>();
                                bulkWork.Add(key, dependency);
                                while ( bulkWork.Count < _thresholdAtomicGet)
                                {
                                    if (_parent.GetDependency(out key, out dependency))
                                    {
                                        bulkWork.Add(key, dependency);
                                    }
                                    else break;
                                }
                            }
                            else if (_parent.GetBulkDepdendencies(ref bulkWork))
                            {
                                // The atomic queue was empty but bulk work exists, so this pass
                                // processes the bulk batch.
                                processStatus = ProcessDependency.Bulk;
                            }
                            else
                            {
                                processStatus = ProcessDependency.None;
                            }
                        }
                        if (processStatus == ProcessDependency.None)
                        {
                            // Nothing to evaluate, but changed keys are waiting, so reschedule
                            // makes the loop skip straight to RemoveExpiredKeys below.
                            if (_processDependency.DependencyChangedKeys.Count > 0)
                                reschedule = true; //Nothing to handle, just process the expired keys.
                            else
                            {
                                //While Atomic queue and Buld queue is empty and no expired keys to handle wait.
                                _workerWaiting = true;
                                // Wait releases the Mutex while sleeping and reacquires it before
                                // returning. The worker is woken by the pool's PulseAll and then
                                // tries the bulk queue first.
                                Monitor.Wait(_parent.Mutex);
                                _workerWaiting = false;
                                processStatus = ProcessDependency.Bulk;
                                //Reiterate to re-assess conditions and then get elements from queues
                                continue;
                            }
                        }
                    }

                    // Processing runs outside the lock, so other workers can take from the queues
                    // at the same time.
                    _processingTime.BeginSample();
                    if (processStatus == ProcessDependency.Bulk)
                    {
                        _processDependency.ProcessBulkDependencies(bulkWork);
                        // After a bulk batch the next pass tries the atomic queue, and after an
                        // atomic batch it tries bulk, so while both queues hold work they are
                        // served alternately.
                        processStatus = ProcessDependency.Atomic;
                    }
                    else if (processStatus == ProcessDependency.Atomic)
                    {
                        // Exposes the key from this batch's last GetDependency call for the pool's
                        // slow-work report.
                        _currentKeyProcessing = key;
                        _processDependency.ProcessAtomicDependencies(bulkWork);
                        processStatus = ProcessDependency.Bulk;
                    }
                    _processingTime.EndSample();
                    // Without a reschedule, removal waits for at least _threshold changed keys. A
                    // null set makes the comparison false, which also continues scanning.
                    if (!reschedule)
                    {
                        if (!(_processDependency.DependencyChangedKeys?.Count >= _threshold))
                            //Resume data structure scanning
                            //and do more work.
                            continue;
                    }
                    // Reached either on reschedule or once the changed-key count hits the
                    // threshold.
                    _processDependency.RemoveExpiredKeys();
                    // After the reschedule path, the next pass checks the atomic queue again.
                    if (processStatus == ProcessDependency.None)
                        processStatus = ProcessDependency.Atomic;
                }while(true);
            }
            catch (Exception e)
            {
                // Any exception ends the loop and the thread after logging. This includes the
                // ThreadInterruptedException that Stop's Interrupt raises when the worker waits.
                this._ncacheLogger.Error(this.Name, " Worker has stopped due to: " + e.ToString());
            }
        }

        /// <summary>
        /// Stop the worker thread.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_worker != null && _worker.IsAlive)
                {
                    // Interrupt takes effect only when the worker next blocks, for example in
                    // Monitor.Wait. Any exception from this call is swallowed.
                    _worker.Interrupt();
                    
                }
            }
            catch { }
        }
    }

}
