#region Imports Goes here

using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Threading;

#endregion

namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// BridgeMembershipController manages the membership of the source caches connected with the bridge
    /// </summary>
    public class BridgeMembershipController : IDisposable
    {
        #region Variables

        /// <summary>
        /// lists all the source cache bridges connected with this bridge
        /// </summary>
        ArrayList _bridgeCaches;
        /// <summary>
        /// information about every source cache connected with this bridge
        /// </summary>
        Hashtable _bridgeSrcCacheInfo;
        /// <summary>
        /// keeps the information about bridge coordinator status
        /// </summary>
        string _bridgeCoordinator = string.Empty;



        object _addSyncObject = new object();
        object _removeSyncObject = new object();

        ILogger _ncacheLog;
        /// <summary>
        /// time to wait before a source cache without clients is removed
        /// </summary>
        private int _tryReconnectToBridgeInterval = 5000;
        /// <summary>
        /// BridgeMembershipController retains the replication role latch of every source cache.
        /// </summary>
        System.Collections.Generic.Dictionary<string, Latch> _bridgeReplicatorRoleLatch;
        #endregion

        #region Constructor
        private ILogger NCacheLog
        {
            get { return _ncacheLog; }
        }

        public BridgeMembershipController(ILogger NCacheLog)
        {
            _bridgeCaches = new ArrayList();
            // The table is a synchronized wrapper, but AddCache and RemoveCache also lock on this
            // same instance. That lock is what keeps the table, _bridgeCaches and the client
            // counts consistent with each other.
            _bridgeSrcCacheInfo = Hashtable.Synchronized(new Hashtable());
            // Source cache ids are matched ignoring case here. The membership table compares them
            // with its default string comparer.
            _bridgeReplicatorRoleLatch = new System.Collections.Generic.Dictionary<string, Latch>(StringComparer.InvariantCultureIgnoreCase);
                        _ncacheLog = NCacheLog;
            
        }
        #endregion

        #region Properties

        /// <summary>
        ///Gets/Sets the bridge caches
        /// </summary>
        public ArrayList BridgeCaches
        {
            get { return _bridgeCaches; }
            set { _bridgeCaches = value; }
        }

        /// <summary>
        ///Gets/Sets the source cache information
        /// </summary>
        public Hashtable BridgeSrcCacheInfo
        {
            get { return _bridgeSrcCacheInfo; }
            set { _bridgeSrcCacheInfo = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// this method will connect a source cache with a bridge
        /// </summary>
        /// <param name="srcCacheUniqueID"></param>
        /// <param name="clientID"></param>
        /// <param name="cacheId"></param>
        public void AddCache(string srcCacheUniqueID, string clientID, string cacheId)
        {
            try
            {
                // Both handlers run inside this lock. A handler that calls back into AddCache or
                // RemoveCache on another thread would block until this call returns.
                lock (_bridgeSrcCacheInfo)
                {
                    // _bridgeCaches and _bridgeSrcCacheInfo hold the same keys, but only the table
                    // wrapper is synchronized. The ArrayList is kept consistent only because it is
                    // changed under this lock.
                    if (_bridgeCaches.Contains(srcCacheUniqueID))
                    {
                        SrcCacheInfo srcCacheInfo = _bridgeSrcCacheInfo[srcCacheUniqueID] as SrcCacheInfo;

                        if (srcCacheInfo != null)
                        {
                            if (!srcCacheInfo.ClientLst.Contains(clientID))
                            {
                                srcCacheInfo.ClientLst.Add(clientID, 1);
                            }
                            else
                            {
                                // Counts are stored boxed in the hashtable. For example, a client
                                // added twice has the value 2, and a third call stores 3.
                                int clientRef = Convert.ToInt32(srcCacheInfo.ClientLst[clientID]);
                                clientRef++;
                                srcCacheInfo.ClientLst[clientID] = clientRef;
                            }

                            _bridgeSrcCacheInfo[srcCacheUniqueID] = srcCacheInfo;
                            srcCacheInfo = null;
                        }
                    }
                    else
                    {
                        SrcCacheInfo srcCacheInfo = new SrcCacheInfo(srcCacheUniqueID, cacheId);
                        srcCacheInfo.ClientLst.Add(clientID, 1);
                        _bridgeCaches.Add(srcCacheUniqueID);
                        _bridgeSrcCacheInfo.Add(srcCacheUniqueID, srcCacheInfo);

                        // This handler fires only for a source cache not yet listed.
                        // _srcCacheConnectedEvent below fires on every call, including the first
                        // one for a new cache.
                        if (_newSrcCacheConnectedEvent != null)
                        {
                            _newSrcCacheConnectedEvent(_bridgeCaches, _bridgeSrcCacheInfo);
                        }

                    }


                    // Handlers receive the live collections rather than copies, while this lock is
                    // still held.
                    if (_srcCacheConnectedEvent != null)
                    {
                        _srcCacheConnectedEvent(_bridgeCaches, _bridgeSrcCacheInfo);
                    }

                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a caller cannot tell whether the cache was
                // registered.
                NCacheLog.Error("ActiveCacheManager.AddCache", ex.ToString());
            }
        }


        /// <summary>
        /// this method will remove a source cache from bridge
        /// </summary>
        /// <param name="srcCacheUniqueID"></param>
        /// <param name="ClientID"></param>

        public void RemoveCache(string srcCacheUniqueID, string ClientID)
        {
            try
            {
                lock (_bridgeSrcCacheInfo)
                {
                    SrcCacheInfo srcCacheInfo = _bridgeSrcCacheInfo[srcCacheUniqueID] as SrcCacheInfo;

                    if (srcCacheInfo != null)
                    {

                        // An unknown client reads as null, which Convert.ToInt32 turns into 0, so
                        // its count becomes -1 and nothing is stored for it below.
                        int clientRef = Convert.ToInt32(srcCacheInfo.ClientLst[ClientID]);
                        clientRef--;

                        // A client's entry leaves the list only when its reference count reaches
                        // zero. Two AddCache calls for the same client therefore need two
                        // RemoveCache calls before the client is gone.
                        if (clientRef <= 0)
                        {
                            srcCacheInfo.ClientLst.Remove(ClientID);
                        }
                        else
                        {
                            srcCacheInfo.ClientLst[ClientID] = clientRef;
                        }

                        if (srcCacheInfo.ClientLst.Count > 0)
                        {
                            _bridgeSrcCacheInfo[srcCacheUniqueID] = srcCacheInfo;
                        }
                        else
                        {
                            // The wait gives the cache's clients the interval (5000 by default)
                            // to reconnect; it releases the lock on _bridgeSrcCacheInfo meanwhile,
                            // so AddCache and RemoveCache calls go on during it.
                            System.Threading.Monitor.Wait(_bridgeSrcCacheInfo, _tryReconnectToBridgeInterval);
                            // The entry is read again after the delay and dropped only if it still
                            // has no clients; a client that reconnected in between keeps it, and
                            // another RemoveCache may already have dropped it.
                            srcCacheInfo = _bridgeSrcCacheInfo[srcCacheUniqueID] as SrcCacheInfo;

                            if (srcCacheInfo != null && srcCacheInfo.ClientLst.Count < 1)
                            {
                                _bridgeSrcCacheInfo.Remove(srcCacheUniqueID);
                                _bridgeCaches.Remove(srcCacheUniqueID);
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                NCacheLog.Error("ActiveCacheManager.RemoveCache", ex.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Event which is thrown every time a client of a source cache connects with the bridge
        /// </summary>
        internal event SrcCacheConnected OnSrcCacheConnected
        {
            add { _srcCacheConnectedEvent += value; }
            remove { _srcCacheConnectedEvent -= value; }
        }
        private event SrcCacheConnected _srcCacheConnectedEvent;

        /// <summary>
        /// Event which is thrown when a source cache that was not yet known
        /// to the bridge connects with it
        /// </summary>
        internal event NewSrcCacheConnected OnNewSrcCacheConnected
        {
            add { _newSrcCacheConnectedEvent += value; }
            remove { _newSrcCacheConnectedEvent -= value; }
        }
        private event NewSrcCacheConnected _newSrcCacheConnectedEvent;

        /// <summary>
        /// A later latch for the same id replaces the earlier one. There is one latch per source
        /// cache id.
        /// </summary>
        public void AddLatch(string srcCacheId, Latch latch)
        {
            if (_bridgeReplicatorRoleLatch.ContainsKey(srcCacheId))
                _bridgeReplicatorRoleLatch[srcCacheId] = latch;
            else
                _bridgeReplicatorRoleLatch.Add(srcCacheId, latch);
        }

        #region IDisposable implementation

        /// <summary>
        /// Dispose only clears references. Any AddCache or RemoveCache call after it throws on the
        /// null fields inside the try block, and that exception is logged.
        /// </summary>
        public void Dispose()
        {
            _addSyncObject = null;
            _bridgeCaches = null;
            _bridgeCoordinator = null;
            _bridgeSrcCacheInfo = null;
            _removeSyncObject = null;
            _srcCacheConnectedEvent = null;
            _bridgeReplicatorRoleLatch = null;
        }

        #endregion IDisposable implementation
    }
}
