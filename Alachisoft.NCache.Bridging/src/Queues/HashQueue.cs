using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.Util;


namespace Alachisoft.NCache.Bridging.Queues
{
	/// <summary>
	/// Wraps a key to be put in the queue
	/// </summary>
    public class HashQueue : Queue
	{
		#region	/                 --- StateTransferInfo ---           /
        /// <summary>
        /// Snapshot of the head, the tail, the slot table and the key-to-slot map. Serialize and
        /// Deserialize must keep the same field order.
        /// </summary>
        [Serializable]
        public class StateTransferInfo : ICompactSerializable
		{
            private int _head;
            private int _tail;
            private Hashtable _queue;
            private IDictionary<string, int> _map;

            public int Head
            {
                get { return _head; }
                set { _head = value; }
            }

            public int Tail
            {
                get { return _tail; }
                set { _tail = value; }
            }

            public IDictionary<string, int> Map
            {
                get { return _map; }
                set { _map = value; }
            }

            public Hashtable Queue
            {
                get { return _queue; }
                set { _queue = value; }
            }

            #region [ICompactSerializable Members]
            public void Deserialize(CompactReader reader)
            {
                Head = reader.ReadInt32();
                Tail = reader.ReadInt32();
                Queue = (Hashtable)reader.ReadObject();
                Map = SerializationUtility.DeserializeDictionary<string, int>(reader);
            }

            public void Serialize(CompactWriter writer)
            {
                writer.Write(Head);
                writer.Write(Tail);
                writer.WriteObject(Queue);
                SerializationUtility.SerializeDictionary<string, int>(Map, writer);
            }
            #endregion
        }
		#endregion

		#region	/          --- Member Variables ---         /

		/// <summary>
		/// Slots are numbered upward from 0. _head is the last slot dequeued and _tail is the last
		/// slot filled, and both are -1 when the queue has never been used or was cleared.
		/// </summary>
		private int _tail = -1;
		private int _head = -1;

		private object _sync_mutex = new object();

		/// <summary>
		/// Slot numbers are stored as strings, so every lookup must use index.ToString().
		/// </summary>
		private Hashtable _queue = new Hashtable(1000);	// head of the queue is the smallest number and tail is the largest

        /// <summary>
        /// Maps each key to its one current slot. A key is therefore never in the queue twice.
        /// </summary>
        private Dictionary<string, int> _map = new Dictionary<string, int>(1000);

		private bool _tailMaxReached = false;
		private bool _isOptimizedItemVersionRequired = true;

		#endregion
		#region	/           --- ctor/ dtor ---	          /

        internal HashQueue(Caching.Cache cache, StateTransferCorresponder stateTxfrCor, Common.Logger.ILogger NCacheLog, string bridgeId, Statistics.StatsCounter perfstatColl)
            : base(stateTxfrCor, cache, NCacheLog, bridgeId, perfstatColl) { }

		#endregion

		/// <summary>
		/// Adds a cache key to the internal queue
		/// </summary>
		/// <param name="cacheKey"></param>
		internal override bool EnqueueInternal(object cacheKey)
        {
            bool flag = true;
            try
            {
                lock (_sync_mutex)//this queue is used by a replicator so if we dont lock, then problem could arise when the key is reformatted in Replicator.replicate method while an operation is ongoing
                {
                    // When the tail reaches int.MaxValue, numbering restarts at 0. The flag lets
                    // Dequeue move past head >= tail until the head wraps as well.
                    if (_tail == System.Int32.MaxValue) { _tail = -1; _tailMaxReached = true; }

                    int index;


                    // For a key that is already queued, its old slot is emptied and the key is
                    // added again at the tail. Only its latest position survives, and false tells
                    // the caller the key was already queued.
                    if (_map.ContainsKey((string)cacheKey))
                    {
                        cacheKey = _queue[_map[(string)cacheKey].ToString()];
                        _queue.Remove(_map[(string)cacheKey].ToString());
                        flag = false;
                    }

                    index = ++_tail;

                    _queue.Add(index.ToString(), cacheKey);
                    _map[(string)cacheKey] = index;
                }
            }
            catch (Exception ex) { throw ex; }

            return flag;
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
                    long last = 0;

                        // Skips slots emptied by re-enqueued keys. For example, enqueue A (slot
                        // 0), B (1), then A again (slot 0 emptied, A at 2). Dequeue then skips 0
                        // and returns B, and the next call returns A.
                        while (dequeued == null)
                        {
                            // Returns null when the queue is empty.
                            if (_head >= _tail && !_tailMaxReached) { break; }

                            // reached the maximum value of the index
                            if (_head == System.Int32.MaxValue) { _head = -1; _tailMaxReached = false; }

                            last = ++_head;

                            // Stored values must be strings, or this cast throws.
                            dequeued = (string)_queue[last.ToString()];

                            if (dequeued != null)
                            {
                                _map.Remove((string)dequeued);
                                _queue.Remove(last.ToString());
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

        /// <summary>
        /// Returns true if the given key is not already in the queue and can be added.
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        protected override bool AllowRemoval(object cacheKey)
        {
            // True only when the key is no longer queued.
            lock (_sync_mutex)
            {
                return !_map.ContainsKey((string)cacheKey); // dont add if the key is already there.               
            }
        }

        /// <summary>
        /// Removes all items from the queue.
        /// </summary>
        internal override void ClearInternal()
        {
            try
            {
                lock (_sync_mutex)
                {
                    _queue.Clear();
                    _map.Clear();
                    _tail = _head = -1;
                    _tailMaxReached = false;
                }
            }
            catch (Exception ex) { throw ex; }
        }

		#region	/                 --- Properties ---           /

		internal override string Name
		{
			get	{ return "HashQueue";}
		}

		internal override bool IsOptimizedItemVersionRequired
		{
			get { return _isOptimizedItemVersionRequired; }
		}

		/// <summary>
		/// Counts occupied slots only, so empty slots between head and tail are not included.
		/// </summary>
		internal override long QueueCount
		{
        		get { return _queue.Count; }
		}
		#endregion

		#region	/                 --- StateTransferMethods ---           /

		/// <summary>
		/// Returns a copy of the queue's internal state for transfer.
		/// </summary>
		/// <returns></returns>
		internal override object GetStateTransferCopy()
		{
			HashQueue.StateTransferInfo info = new HashQueue.StateTransferInfo();
			
            // Both tables are copied under the lock so the snapshot's head, tail, slots and map
            // agree with each other.
            lock (_sync_mutex)
            {
                Hashtable queue = new Hashtable();

                Dictionary<string, int> map = new Dictionary<string, int>(1000);

                IDictionaryEnumerator ide = _queue.GetEnumerator();
                while (ide.MoveNext())
                {
                    queue[ide.Key] = ide.Value;
                }


                ide = _map.GetEnumerator();
                while (ide.MoveNext())
                {
                    map[(string)ide.Key] = (int)ide.Value;
                }
                info.Queue = queue;
                info.Map = map;
				info.Head = _head;
				info.Tail = _tail;
			}

			return info;
		}

		/// <summary>
		/// Merges queue state transfer workspace with that of this queue's copy.
		/// </summary>
		/// <param name="info"></param>
        internal override void SetStateTranferCopy(object info)
		{
			// info must be a HashQueue.StateTransferInfo. Any other type gives null, and the loop
			// below then fails.
			HashQueue.StateTransferInfo stateTxfrInfo = info as HashQueue.StateTransferInfo;

            lock (_sync_mutex)
            {
                // Slots up to this queue's own head count as already processed. Only the source's
                // later slots, up to its tail, are added again through AddToQueue.
                for (int i = _head + 1; i <= stateTxfrInfo.Tail; i++)
                {
                    // add only the lacking indexes from source.

                    // get the object at that position in source queue
                    object queuedItem = stateTxfrInfo.Queue[i.ToString()];

                    // if source slot is empty then there is nothing to transfer for that index.
                    if (queuedItem != null)
                        AddToQueue(queuedItem);
                }
            }			
		}

		#endregion

        #region [ IDisposable Members ]

        /// <summary>
        /// Holds no resources. Taking the lock only waits for a queue operation already in progress
        /// to finish.
        /// </summary>
        public void Dispose()
        {
            lock(_sync_mutex)
            {

            }
        }
        #endregion

    }
}
