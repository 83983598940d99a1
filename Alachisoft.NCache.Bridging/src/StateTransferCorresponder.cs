/*
 * Tracks one bridge state transfer, guarded by a single lock: the keys still to be sent, its
 * status and a progress timestamp. BeginStateTransfer records the source, the target and the
 * replicator ID and sets status to BEGIN. SetTransferableKeyList loads the key list, moves to
 * STARTED and notifies subscribers. MarkItemStateTransfered blanks each key as it arrives, and
 * GetStateTransferStatus reports the keys not yet blanked. The transfer ends as COMPLETED through
 * EndStateTransfer or an empty key list, or is set to TIMEDOUT by ResetBridgeStateTransfer.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Common.DataStructures;

using System.Diagnostics;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Common.Logger;


namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// Receives the copy built by SetTransferableKeyList, in which null entries are already
    /// replaced by the marker string.
    /// </summary>
    public delegate void TransferableKeyListReceived(ArrayList keyList);
    /// <summary>
    /// Raised from EndStateTransfer, with the caller's isReplicatorBeingRemoved value passed
    /// through unchanged.
    /// </summary>
    public delegate void EndofStateTransfer(bool isReplicatorBeingRemoved=false);

    public class StateTransferCorresponder
    {
        /// <summary>
        /// A slot set to null means its key has been transferred. Slots are never removed, so the
        /// indexes held in the map stay valid.
        /// </summary>
        ArrayList _tranferableKeyList = new ArrayList(); //contains keys which are going to be transfered.
        Hashtable _keyToIndexMap = new Hashtable(); //contains keys with their index on corresponding arraylist
        bool _hasRasiedEvent = false;
        /// <summary>
        /// Starts as COMPLETED, so an idle corresponder reports no transfer in progress.
        /// </summary>
        StateTransferStatus _status = StateTransferStatus.COMPLETED;
        object _sync_root = new object();

        string _sourceCacheCompleteName;
        string _targetCacheCompleteName;
        /// <summary>
        /// -1 means no transfer is recorded, and MarkStateTransferComplete restores it.
        /// </summary>
        int _replicatorIDofSourceCache = -1;

        /// <summary>
        /// Null while idle. It holds a UTC time from BeginStateTransfer, is refreshed by
        /// UpdateStateTransferTimer and is cleared on completion.
        /// </summary>
        DateTime? _stateTransferTimer;

        // Occurs when list of keys for transfer is received from primary.
        private event TransferableKeyListReceived _transferableKeyListEvent;

        private event EndofStateTransfer _endofStateTransfer;

        public StateTransferStatus Status
        {
            get { return _status; }
        }

        public bool HasRaisedStateTransferEvent
        {
            get { return _hasRasiedEvent; }
            set { _hasRasiedEvent = value; }
        }

        public Hashtable KeyToIndexMap
        {
            get { return _keyToIndexMap; }
        }

        public ArrayList TrasferableKeyList
        {
            get { return _tranferableKeyList; }
        }

        internal string SourceCacheCompleteName { get { return _sourceCacheCompleteName; } }
        internal string TargetCacheCompleteName { get { return _targetCacheCompleteName; } }
        internal int ReplicatorIDofSourceCache { get { return _replicatorIDofSourceCache; } }

        public DateTime? StateTransferTimer
        {
            get { return _stateTransferTimer; }
        }

        public event TransferableKeyListReceived OnTransferableKeyList
        {
            add { _transferableKeyListEvent += value; }
            remove { _transferableKeyListEvent -= value; }
        }

        public event EndofStateTransfer OnEndOfStateTransfer
        {
            add { _endofStateTransfer += value; }
            remove { _endofStateTransfer -= value; }
        }

        /// <summary>
        /// Replaces any previous list and map, using each key's position as its index. Example: [a,
        /// null, b] is stored as [a, "AlreadyTransfered", b] with a→0, marker→1, b→2, and status
        /// becomes STARTED. A null or empty list completes the transfer at once, and subscribers
        /// still get an empty list.
        /// </summary>
        public void SetTransferableKeyList(ArrayList keyList)
        {
            lock (_sync_root)
            {
                this._tranferableKeyList.Clear();
                this._keyToIndexMap.Clear();

                ArrayList arrLst = new ArrayList();
                if (keyList != null && keyList.Count > 0)
                {
                    this._status = StateTransferStatus.STARTED;

                    for (int i = 0; i < keyList.Count; i++)
                    {
                        // The incoming list is changed in place, so the caller's list also ends up
                        // holding the marker string.
                        if (keyList[i] == null) // bridge recieves null keys which represents keys already transfered
                            keyList[i] = "AlreadyTransfered";

                        this._tranferableKeyList.Add(keyList[i]);
                        arrLst.Add(keyList[i]);
                        // If a key appears more than once, the map keeps only its last index, so
                        // MarkItemStateTransfered later blanks only that slot. Several null keys
                        // likewise share one marker entry.
                        this._keyToIndexMap[keyList[i]] = i;
                    }
                }
                else
                {
                    this.MarkStateTransferComplete();
                }

                // Handlers run while the lock is held, so they must not wait on another thread
                // that needs this corresponder.
                if (_transferableKeyListEvent != null)
                {
                    _transferableKeyListEvent.Invoke(arrLst);
                }
            }
        }

        /// <summary>
        /// Clears keys left over from an earlier transfer before recording the new endpoints.
        /// Status stays BEGIN until a key list arrives.
        /// </summary>
        public void BeginStateTransfer(string sourceCache, string targetCache, int replicatorIDofSourceCache)
        {
            lock (_sync_root)
            {
                this._status = StateTransferStatus.BEGIN;
                _tranferableKeyList.Clear();
                _keyToIndexMap.Clear();
                this._sourceCacheCompleteName = sourceCache;
                this._targetCacheCompleteName = targetCache;
                this._replicatorIDofSourceCache = replicatorIDofSourceCache;
                // Setting the timer here also enables UpdateStateTransferTimer, which does nothing
                // while the timer is null.
                _stateTransferTimer = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Clears the keys and raises the end event only when clearReplicators is true, then resets
        /// status, names, replicator ID and timer. The handler runs under the lock and before the
        /// reset, so it still sees the source and target names.
        /// </summary>
        public void EndStateTransfer(bool clearReplicators, bool isReplicatorBeingRemoved = false)
        {
            lock (_sync_root)
            {
                _tranferableKeyList.Clear();
                _keyToIndexMap.Clear();
                //kick the BridgeService to clear all the replicators
                if(clearReplicators == true && this._endofStateTransfer != null)
                {
                    this._endofStateTransfer(isReplicatorBeingRemoved);
                }
                MarkStateTransferComplete();
            }

        }

        public StateTransferInfo GetStateTransferStatus(string cacheUniqueID)
        {
            // Writes the start entry to the event log whenever status is BEGIN and the caller is
            // the source cache. The report below is built in every case.
            if (_status == StateTransferStatus.BEGIN && SourceCacheCompleteName == cacheUniqueID)
            {
                AppUtil.LogEvent("NCache Bridge", $"State transfer started between \"{SourceCacheCompleteName}\" & \"{TargetCacheCompleteName}\" ", EventLogEntryType.Information, 1018, 3);
            }
            
            StateTransferInfo sInfo = new StateTransferInfo();
            ArrayList transferableKeys = new ArrayList();

            lock (_sync_root)
            {
                sInfo.Status = this._status;

                //getting clone of transferable keys list, keys which are not transfered must be sent to primary for transfer
                for (int i = 0; i < _tranferableKeyList.Count; i++)
                {
                    object key = _tranferableKeyList[i];
                    // Null slots are keys already transferred and are left out, so the result
                    // holds only what still has to be sent, including any marker string.
                    if (key != null)
                        transferableKeys.Add(key);
                }

                sInfo.TransferableKeys = transferableKeys;
            }
            return sInfo;
        }

        /// <summary>
        /// Blanks the key's slot instead of removing it, so other keys keep their indexes. Unknown
        /// or already-marked keys are ignored.
        /// </summary>
        public void MarkItemStateTransfered(object itemKey)
        {
            lock (_sync_root)
            {
                if (_keyToIndexMap.Contains(itemKey))
                {
                    int index = (int)_keyToIndexMap[itemKey];
                    _tranferableKeyList[index] = null;
                    _keyToIndexMap.Remove(itemKey);
                }
            }
        }

        /// <summary>
        /// Determines whether this item is already transfered or not
        /// </summary>
        /// <param name="itemKey"></param>
        /// <returns></returns>
        public bool IsItemMarkedStateTransfered(object itemKey)
        {
            bool isItemMarkedStateTransfered = false;

            lock (_sync_root)
            {
                // True for any key absent from the map, including keys that were never in the
                // list.
                isItemMarkedStateTransfered = !_keyToIndexMap.Contains(itemKey);
            }
            return isItemMarkedStateTransfered;
        }

        /// <summary>
        /// Takes the lock again. C# locks are reentrant, so calls from SetTransferableKeyList and
        /// EndStateTransfer, which already hold it, do not block.
        /// </summary>
        private void MarkStateTransferComplete()
        {
            lock (_sync_root)
            {
                this._status = StateTransferStatus.COMPLETED;
                this._sourceCacheCompleteName = String.Empty;
                this._targetCacheCompleteName = String.Empty;
                this._replicatorIDofSourceCache = -1;
                _stateTransferTimer = null;
            }
        }

        /// <summary>
        /// Does nothing while no transfer is running, so a late call cannot restart the timer after
        /// completion.
        /// </summary>
        public void UpdateStateTransferTimer()
        {
            lock (_sync_root)
            {
                if (_stateTransferTimer != null)
                {
                    _stateTransferTimer = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Returns a shallow copy that callers can walk without holding the lock. Null slots for
        /// transferred keys are kept.
        /// </summary>
        public ArrayList GetClonedTransferableKeyList()
        {
            lock (_sync_root)
            {
                return (ArrayList)_tranferableKeyList.Clone();
            }
        }

        /// <summary>
        /// Only sets status to TIMEDOUT and logs. The keys, names and timer stay as they are until
        /// a new transfer begins or one completes.
        /// </summary>
        public void ResetBridgeStateTransfer(ILogger NCacheLog)
        {
            lock (_sync_root)
            {
                this._status = StateTransferStatus.TIMEDOUT;
                string msg = $"Bridge State Transfer timed out, bridge State Transfer status has been reset for Source Cache '{_sourceCacheCompleteName}' to Target Cache '{_targetCacheCompleteName}'.";
                if (NCacheLog != null)
                {
                    NCacheLog.CriticalInfo("Bridge.StartStateTransfer()", msg);
                }
            }
        }
    }
}
