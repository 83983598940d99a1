/*
 * Keeps items in arrival order in a Hashtable keyed by consecutive int slots and allows the same
 * key to be queued more than once. _tail marks the last slot written and _head the last slot read.
 * EnqueueInternal and DequeueInternal move these two cursors under _sync_mutex, and each cursor
 * wraps back to -1 after Int32.MaxValue, with _tailMaxReached set while the tail has wrapped and
 * the head has not. State transfer ships the pending slots plus the _index key counter so that
 * another node can replay them through AddToQueue.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Threading;

using Alachisoft.NCache.Caching;

using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Bridging.Queues
{
	/// <summary>
	/// Wraps a key to be put in the queue
	/// </summary>
	
	
    public class LinearQueue : Queue
	{
		#region	/                 --- StateTransferInfo ---           /
		/// <summary>
		/// Transfer snapshot: Index is the source's key counter, and Queue holds the pending items
		/// from the slot after head up to tail, in that order.
		/// </summary>
		[Serializable]
        public class StateTransferInfo : ICompactSerializable
		{
            private long _index;
            private ArrayList _queue;

            public long Index
            {
                get { return _index; }
                set { _index = value; }
            }

            public ArrayList Queue
            {
                get { return _queue; }
                set { _queue = value; }
            }

            public void Deserialize(CompactReader reader)
            {
                Index = reader.ReadInt64();
                Queue = (ArrayList)reader.ReadObject();
            }

            public void Serialize(CompactWriter writer)
            {
                writer.Write(Index);
                writer.WriteObject(Queue);
            }
        }
		#endregion

		#region	/          --- Member Variables ---         /

		/// <summary>
		/// Slots start at -1 so that the first enqueue lands in slot 0; the queue is empty when
		/// _head has caught up with _tail and no wrap is pending.
		/// </summary>
		private int _tail = -1;
		private int _head = -1;
		/// <summary>
		/// Key counter; Interlocked.Increment from -1 gives 0 for the first generated key.
		/// </summary>
		private long _index = -1;

		private object _sync_mutex = new object();


		private Hashtable _queue = new Hashtable();
		/// <summary>
		/// Set when _tail wraps from Int32.MaxValue back to -1, so the empty test is skipped until
		/// _head wraps as well.
		/// </summary>
		private bool _tailMaxReached = false;

        private string _baseKey;
		#endregion
		#region	/           --- ctor/ dtor ---	          /

        internal LinearQueue(Caching.Cache cache, StateTransferCorresponder cor, Common.Logger.ILogger NCacheLog, string bridgeId, Statistics.StatsCounter perfstatColl)
            : base(cor, cache, NCacheLog, bridgeId, perfstatColl)
        {
            // Per-instance prefix made of the first nine characters of a new GUID string plus a
            // colon, so keys from different queue instances differ.
            _baseKey = Guid.NewGuid().ToString().Substring(0, 9) + ":";
        }

		#endregion

        #region   --- Key Generation ---

        internal override object GetKeyForOperation(BridgeOperation operation)
        {
            // Interlocked.Increment gives concurrent callers distinct numbers without taking
            // _sync_mutex; with prefix P the first calls return P + "0", P + "1", and so on.
            long index = Interlocked.Increment(ref this._index);
            return this._baseKey + index.ToString();
        }

        #endregion

		#region	/                 --- Properties ---           /

		internal override string Name
		{
			get	{ return "LinearQueue";}
		}


		internal override long QueueCount
		{
        		get { return _queue.Count; }
		}
		#endregion

        #region	/        --- ICacheEventsListener ---  /
        /// <summary>
        /// Adds a cache key to the internal queue
        /// </summary>
        /// <param name="cacheKey"></param>
        internal override bool EnqueueInternal(object cacheKey)
        {
            try
            {

                lock (_sync_mutex)
                {

                    // At Int32.MaxValue the next increment would overflow, so the tail restarts at
                    // -1 and the flag keeps DequeueInternal from treating the queue as empty; the
                    // reused slot must already be free, since Hashtable.Add throws on an existing
                    // key.
                    if (_tail == System.Int32.MaxValue) { _tail = -1; _tailMaxReached = true; }

                    int index = Interlocked.Increment(ref _tail);

                    //collection is exposed from hashtable
                    lock (_queue.SyncRoot)
                    {
                        _queue.Add(index, cacheKey);
                    }

                    // On a node that is not the coordinator, each enqueued item also advances
                    // _index, keeping the key counter in step with the items queued there.
                    if (!_cacheStore.IsCoordinator)
                        _index++;
                }
            }

            catch (Exception ex) { throw ex; }
            return true;//Linear queue allows duplication
        }

        /// <summary>
        /// Removes the next item to be processed from the queue.
        /// </summary>
        /// <returns>if queue is empty or if another thread is busy processing the queue. returns null</returns>
        internal override object DequeueInternal()
        {
            object dequeued = null;

            try
            {
                lock (_sync_mutex)
                {


                    while (dequeued == null)
                    {
                        // Example: _head 2 and _tail 2 with no wrap pending means nothing is left,
                        // so the loop ends and null is returned.
                        if (_head >= _tail && !_tailMaxReached) { break; }

                        // reached the maximum value of the index
                        if (_head == System.Int32.MaxValue) { _head = -1; _tailMaxReached = false; }

                        // A slot that holds no entry reads back as null, so the loop keeps
                        // advancing _head until it finds an item or reaches the tail.
                        int index = Interlocked.Increment(ref _head);

                        lock (_queue.SyncRoot)
                        {
                            dequeued = _queue[index];

                            _queue.Remove(index);
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dequeued;
        }

        internal override void ClearInternal()
        {
            lock (_sync_mutex)
            {
                _queue.Clear();
                _tail = _head = -1;
            }
        }
        #endregion

		#region	/                 --- StateTransferMethods ---           /

		/// <summary>
		/// Returns a copy of the queue's internal state for transfer.
		/// </summary>
		/// <returns></returns>
		internal override object GetStateTransferCopy()
		{
			LinearQueue.StateTransferInfo info = new LinearQueue.StateTransferInfo();
			ArrayList queue = null;
			lock(_sync_mutex)
			{
                info.Index = _index;
				queue = new ArrayList();

				// Copies pending items in order; with _head 3 and _tail 6 the list holds slots 4,
				// 5 and 6.
				for(int i = _head + 1; i <= _tail; i++)
					queue.Add(_queue[i]);

				info.Queue = queue;
			}

			return info;
		}

		/// <summary>
		/// Merges queue state transfer workspace with that of this queue's copy.
		/// </summary>
		/// <param name="info"></param>
        internal override void SetStateTranferCopy(object info)
		{
			LinearQueue.StateTransferInfo stateTxfrInfo = info as LinearQueue.StateTransferInfo;
			lock(_sync_mutex)
			{
                // The source's key counter replaces the local one before the source's pending
                // items are replayed in their original order through AddToQueue.
                _index = stateTxfrInfo.Index;
				for(int i = 0; i < stateTxfrInfo.Queue.Count; i++)
				{
					object queuedItem = stateTxfrInfo.Queue[i];
                      AddToQueue(queuedItem);
				}
			}
		}
		#endregion
	}
}
