using System;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections;
using System.Threading;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NGroups.Blocks;

#if NETCORE
using ProtoBuf;
#else
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Serialization.Formatters;
#endif

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, Alachisoft.NCache.Cache.Caching.Topologies.Clustered.IReplicationHandler
    {
        #region Stream API's

        public override bool OpenStream(string key, string lockHandle, StreamModes mode, string group, string subGroup, Alachisoft.NCache.Caching.AutoExpiration.ExpirationHint hint, EvictionHint evictinHint, OperationContext operationContext)
        {
            bool lockAcquired = false;
            _statusLatch.WaitForAny(NodeStatus.Running);

            int retries = 3;
            bool isRetry = false;

            object[] tags = Alachisoft.NCache.Caching.Util.CacheHelper.GetKeyDependencyTable(hint);

            if ((tags != null))
            {
                Hashtable existIn = Contains(tags, operationContext);

                if (!existIn.ContainsKey("items-found"))
                {
                    throw new OperationFailedException(ErrorCodes.CacheBase.OPERATION_FAILURE,
                        ErrorMessages.GetErrorMessage(ErrorCodes.CacheBase.OPERATION_FAILURE));
                }

                if (existIn["items-found"] == null)
                {
                    throw new OperationFailedException(ErrorCodes.CacheBase.OPERATION_FAILURE,
                        ErrorMessages.GetErrorMessage(ErrorCodes.CacheBase.OPERATION_FAILURE));
                }

                if (((ArrayList)existIn["items-found"]).Count != tags.Length)
                {
                    throw new OperationFailedException(ErrorCodes.CacheBase.OPERATION_FAILURE,
                        ErrorMessages.GetErrorMessage(ErrorCodes.CacheBase.OPERATION_FAILURE));
                }
            }

            do
            {
                try
                {
                    Address targetNode = GetTargetNode(key, group);

                    if (targetNode == null) throw new System.Exception("No target node available to accommodate the data.");

                    if (targetNode.Equals(Cluster.LocalAddress))
                    {
                        lockAcquired = InternalCache.OpenStream(key, lockHandle, mode, group, subGroup, hint, evictinHint, operationContext);

                        Replicate();
                    }
                    else
                    {
                        OpenStreamOperation ismsg = new OpenStreamOperation(key, lockHandle, mode, group, subGroup, hint, evictinHint, operationContext);
                        Function func = new Function((byte)OpCodes.OpenStream, ismsg);

                        lockAcquired = ((OpenStreamResult)Cluster.SendMessage(targetNode, func, GetFirstResponse, false, Priority.High)).LockAcquired;
                    }
                }
                catch (StreamException)
                {
                    throw;
                }
                catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
                {
                    DistributionMgr.Wait(key, group);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.OpendStream()", e.ToString());
                    if (isRetry)
                    {
                        isRetry = false;
                        continue;
                    }

                    throw;
                }
                catch (SuspectedException se)
                {
                    isRetry = true;
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.OpendStream()", se.ToString());

                    if (retries <= 1) throw;
                    else
                    {
                        retries--;
                        Thread.Sleep(this._serverFailureWaitTime);
                        continue;
                    }
                }
                break;
            } while (retries > 0);

            if (lockAcquired && tags != null && mode == StreamModes.Write)
            {
                Hashtable items = null;
                Hashtable tagTable = new Hashtable();

                try
                {
                    tagTable = GetKeyDependencyInfoTable(key, Alachisoft.NCache.Caching.Util.CacheHelper.GetKeyDependencyInfoTable(hint));

                    if (tagTable != null)
                    {
                        items = AddDepKeyList(tagTable, operationContext);
                    }
                }
                catch (Exception exc)
                {
                    Remove(key, null, ItemRemoveReason.Removed, false, null, 0, LockAccessType.IGNORE_LOCK, operationContext);

                    throw exc;
                }

                if (items != null)
                {
                    IDictionaryEnumerator ide = items.GetEnumerator();

                    while (ide.MoveNext())
                    {
                        if (ide.Value is bool && !(bool)ide.Value)
                        {
                            Remove(key, null, ItemRemoveReason.Removed, false, null, 0, LockAccessType.IGNORE_LOCK, operationContext);

                            throw new OperationFailedException(ErrorCodes.CacheBase.OPERATION_FAILURE,
                                ErrorMessages.GetErrorMessage(ErrorCodes.CacheBase.OPERATION_FAILURE), false);
                        }
                    }
                }
            }

            return lockAcquired;
        }

        public override void CloseStream(string key, string lockHandle, OperationContext operationContext)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            int retries = 3;
            bool retry = false;

            do
            {
                try
                {
                    Address targetNode = GetTargetNode(key, null);

                    if (targetNode != null)
                    {
                        if (targetNode.Equals(Cluster.LocalAddress))
                        {
                            InternalCache.CloseStream(key, lockHandle, operationContext);

                            Replicate();
                        }
                        else
                        {
                            CloseStreamOperation stsMsg = new CloseStreamOperation(key, lockHandle, operationContext);
                            Function func = new Function((byte)OpCodes.CloseStream, stsMsg);

                            Cluster.SendMessage(targetNode, func, GetFirstResponse, false, Priority.High);
                        }
                    }
                }
                catch (StreamException)
                {
                    throw;
                }
                catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
                {
                    DistributionMgr.Wait(key, null);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.CloseStream()", e.ToString());
                    if (retry)
                    {
                        retry = false;
                        continue;
                    }

                    throw;
                }
                catch (SuspectedException se)
                {
                    retry = true;
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.CloseStream()", se.ToString());

                    if (retries <= 1) throw;
                    else
                    {
                        retries--;
                        Thread.Sleep(this._serverFailureWaitTime);
                        continue;
                    }
                }
                break;
            } while (retries > 0);
        }

        public override int ReadFromStream(ref VirtualArray vBuffer, string key, string lockHandle, int offset, int length, OperationContext operationContext)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            int retries = 3;
            int readCount = 0;
            bool retry = false;
            int retVal;

            do
            {
                try
                {
                    Address targetNode = GetTargetNode(key, null);

                    ReadFromStreamResult result = null;
                    if (targetNode != null)
                    {
                        if (targetNode.Equals(Cluster.LocalAddress))
                        {
                            readCount = InternalCache.ReadFromStream(ref vBuffer, key, lockHandle, offset, length, operationContext);

                            Replicate();
                        }
                        else
                        {
                            ReadFromStreamOperation rfsMsg = new ReadFromStreamOperation(key, lockHandle, offset, length, operationContext);
                            Function func = new Function((byte)OpCodes.ReadFromStream, rfsMsg);

                            result = Cluster.SendMessage(targetNode, func, GroupRequest.GET_ALL, Priority.High) as ReadFromStreamResult;
                            if (result != null)
                            {
                                vBuffer = result.Buffer;
                                readCount = result.BytesRead;
                            }
                        }
                    }
                    retVal = readCount;
                }
                catch (StreamException)
                {
                    throw;
                }
                catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
                {
                    DistributionMgr.Wait(key, null);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.ReadFromStream()", e.ToString());
                    if (retry)
                    {
                        retry = false;
                        continue;
                    }

                    throw;
                }
                catch (SuspectedException se)
                {
                    retry = true;
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.ReadFromStream()", se.ToString());

                    if (retries <= 1) throw;
                    else
                    {
                        retries--;
                        Thread.Sleep(this._serverFailureWaitTime);
                        continue;
                    }
                }
                return retVal;
            } while (retries > 0);
            return readCount;
        }

        public override void WriteToStream(string key, string lockHandle, VirtualArray vBuffer, int srcOffset, int dstOffset, int length, OperationContext operationContext)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            int retries = 3;
            bool retry = false;

            do
            {
                try
                {
                    Address targetNode = GetTargetNode(key, null);

                    if (targetNode != null)
                    {
                        if (targetNode.Equals(Cluster.LocalAddress))
                        {
                            InternalCache.WriteToStream(key, lockHandle, vBuffer, srcOffset, dstOffset, length, operationContext);

                            Replicate();
                        }
                        else
                        {
                            WriteToStreamOperation wtsMsg = new WriteToStreamOperation(key, lockHandle, vBuffer, srcOffset, dstOffset, length, operationContext);
                            Function func = new Function((byte)OpCodes.WriteToStream, wtsMsg);

                            Cluster.SendMessage(targetNode, func, GetFirstResponse, false, Priority.High);
                        }
                    }
                }
                catch (StreamException)
                {
                    throw;
                }
                catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
                {
                    DistributionMgr.Wait(key, null);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.WriteToStram()", e.ToString());
                    if (retry)
                    {
                        retry = false;
                        continue;
                    }

                    throw;
                }
                catch (SuspectedException se)
                {
                    retry = true;
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.WriteToStram()", se.ToString());

                    if (retries <= 1) throw;
                    else
                    {
                        retries--;
                        Thread.Sleep(this._serverFailureWaitTime);
                        continue;
                    }
                }
                break;
            } while (retries > 0);
        }

        public override long GetStreamLength(string key, string lockHandle, OperationContext operationContext)
        {
            long streamLength = 0;
            _statusLatch.WaitForAny(NodeStatus.Running);
            int retries = 3;
            bool retry = false;

            do
            {
                try
                {
                    Address targetNode = GetTargetNode(key, null);

                    if (targetNode != null)
                    {
                        if (targetNode.Equals(Cluster.LocalAddress))
                        {
                            streamLength = InternalCache.GetStreamLength(key, lockHandle, operationContext);
                        }
                        else
                        {
                            GetStreamLengthOperation gslMsg = new GetStreamLengthOperation(key, lockHandle, operationContext);
                            Function func = new Function((byte)OpCodes.GetStreamLength, gslMsg);

                            GetStreamLengthResult result = Cluster.SendMessage(targetNode, func, GroupRequest.GET_ALL, Priority.High) as GetStreamLengthResult;

                            if (result != null)
                            {
                                streamLength = result.Length;
                            }
                        }
                    }
                    return streamLength;
                }
                catch (StreamException)
                {
                    throw;
                }
                catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
                {
                    DistributionMgr.Wait(key, null);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.GetStreamLength()", e.ToString());
                    if (retry)
                    {
                        retry = false;
                        continue;
                    }

                    throw;
                }
                catch (SuspectedException se)
                {
                    retry = true;
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedOfReplica.GetStreamLength()", se.ToString());

                    if (retries <= 1) throw;
                    else
                    {
                        retries--;
                        Thread.Sleep(this._serverFailureWaitTime);
                        continue;
                    }
                }
            } while (retries > 0);
            return streamLength;

        }

        #endregion

        #region.........ContinuousQuery.........

        public override void UnRegisterCQ(string serverUniqueId, string clientUniqueId, string clientId)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            if (_context.CacheImpl.IsResponsibleForDataPersistence && IsAnyBucketLoadingData)
                WaitUntilBucketsCompletelyLoaded();

            if (Cluster.Servers.Count > 1)
                Clustered_UnRegisterCQ(serverUniqueId, clientUniqueId, clientId);
            else
                Local_UnRegisterCQ(serverUniqueId, clientUniqueId, clientId);
        }

        public void Local_UnRegisterCQ(string serverUniqueId, string clientUniqueId, string clientId)
        {
            if (CQManager.UnRegister(serverUniqueId, clientUniqueId, clientId))
                _internalCache.UnRegisterCQ(serverUniqueId);

        }

        private void Clustered_UnRegisterCQ(string serverUniqueId, string clientUniqueId, string clientId)
        {
            if (IsClusterUnderMaintenance())
            {
                Clustered_UnRegisterCQ(GetActiveServers(SubCoordinators), serverUniqueId, clientUniqueId, clientId, false);
                return;
            }
            Clustered_UnRegisterCQ(SubCoordinators, serverUniqueId, clientUniqueId, clientId, false);
        }

        public override Alachisoft.NCache.Caching.Queries.DeleteQueryResultSet DeleteQuery(string query, IDictionary values, bool notify, bool isUserOperation, ItemRemoveReason ir, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && IsAnyBucketLoadingData)
                WaitUntilBucketsCompletelyLoaded();

            Alachisoft.NCache.Caching.Queries.DeleteQueryResultSet result = base.DeleteQuery(query, values, notify, isUserOperation, ir, operationContext);

            Replicate();
            return result;
        }

        private Alachisoft.NCache.Caching.Queries.DeleteQueryResultSet Local_DeleteQuery(string query, IDictionary values, bool notify, bool isUserOperation, ItemRemoveReason ir, OperationContext operationContext)
        {
            return _internalCache.DeleteQuery(query, values, notify, isUserOperation, ir, operationContext);
        }


        public override string RegisterCQ(string query, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            String returnValue = null;
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            if (_context.CacheImpl.IsResponsibleForDataPersistence && IsAnyBucketLoadingData)
                WaitUntilBucketsCompletelyLoaded();

            if (Cluster.Servers.Count > 1)
                returnValue = Clustered_RegisterCQ(query, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
            else
                returnValue = Local_RegisterCQ(query, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);

            return returnValue;
        }

        public String Local_RegisterCQ(string query, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            ContinuousQuery cq = CQManager.GetCQ(query, values);

            if (CQManager.Exists(cq))
            {
                CQManager.Update(cq, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, datafilters);
            }
            else
            {
                _internalCache.RegisterCQ(cq, operationContext);
                CQManager.Register(cq, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, datafilters);
            }
            return cq.UniqueId;
        }


        public String Clustered_RegisterCQ(String query, IDictionary values, String clientUniqueId, String clientId, Boolean notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            ContinuousQuery cq = CQManager.GetCQ(query, values);

            if (!IsClusterUnderMaintenance())
                Clustered_RegisterCQ(SubCoordinators, cq, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, false, operationContext, datafilters);
            else
            {
                ArrayList activeServers = GetNodeAndMirrorAddress();
                foreach (Address ar in SubCoordinators)
                {
                    if (!activeServers.Contains(ar))
                        activeServers.Add(ar);
                }
                Clustered_RegisterCQ(activeServers, cq, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, false, operationContext, datafilters);
            }

            return cq.UniqueId;
        }

        #region ------------ ISearchQueryCommand Member ------------

        protected override Alachisoft.NCache.Caching.Queries.QueryResultSet Local_SearchCQ(string cmdText, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            Alachisoft.NCache.Caching.Queries.QueryResultSet queryResultset = new Alachisoft.NCache.Caching.Queries.QueryResultSet();

            ContinuousQuery cq = CQManager.GetCQ(cmdText, values);

            if (CQManager.Exists(cq))
            {
                CQManager.Update(cq, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, datafilters);

                queryResultset = _internalCache.SearchCQ(cq.UniqueId, operationContext);
                queryResultset.CQUniqueId = cq.UniqueId;
            }
            else
            {
                if (!Cluster.IsCoordinator)
                    cq.UniqueId = "-1";

                queryResultset = _internalCache.SearchCQ(cq, operationContext);

                if (Cluster.IsCoordinator)
                {
                    CQManager.Register(cq, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, datafilters);

                    Cluster_RegisterSearchCQ(SubCoordinators, cq, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, false, operationContext, datafilters);
                
                    queryResultset.CQUniqueId = cq.UniqueId;
                }
            }

            return queryResultset;
        }


        protected override Alachisoft.NCache.Caching.Queries.QueryResultSet Local_SearchEntriesCQ(string cmdText, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            Alachisoft.NCache.Caching.Queries.QueryResultSet queryResultset = new Alachisoft.NCache.Caching.Queries.QueryResultSet();

            ContinuousQuery cq = CQManager.GetCQ(cmdText, values);

            if (CQManager.Exists(cq))
            {
                CQManager.Update(cq, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, datafilters);

                queryResultset = _internalCache.SearchEntriesCQ(cq.UniqueId, operationContext);
                queryResultset.CQUniqueId = cq.UniqueId;
            }
            else
            {
                if (!Cluster.IsCoordinator)
                    cq.UniqueId = "-1";

                queryResultset = _internalCache.SearchEntriesCQ(cq, operationContext);

                if (Cluster.IsCoordinator)
                {
                    CQManager.Register(cq, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, datafilters);

                    Cluster_RegisterSearchEnteriesCQ(SubCoordinators, cq, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, false, operationContext, datafilters);
                   
                    queryResultset.CQUniqueId = cq.UniqueId;
                }
            }
            return queryResultset;
        }

        /// <summary>
        /// Registers the Search CQ on the given nodes in the cluster.
        /// </summary>
        /// <param name="dests">nodes where search cq regiter opertion is performed</param>
        /// <param name="query">search cq</param>
        /// <param name="clientUniqueId">client unique id, client socket unique id</param>
        /// <param name="clientId">Client Id, client call back id</param>
        /// <param name="excludeSelf">exclude coordinator</param>
        /// <exception cref="TimeoutException">if operation fails to complete in the specified ClusterOperationTimeout.</exception>
        protected void Cluster_RegisterSearchCQ(System.Collections.ArrayList dests, ContinuousQuery query, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, bool excludeSelf, OperationContext operationContext, QueryDataFilters datafilters)
        {

            try
            {
                byte opcode = (byte)OpCodes.RegisterCQ;
                Object[] parameters = { query, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters };

                Function func = new Function(opcode, parameters, excludeSelf);
                func.Cancellable = true;
                ClusterHelper.ValidateResponses(Cluster.Multicast(dests, func, GroupRequest.GET_ALL, false, Cluster.Timeout * 10), null, Name, false);
            }
            catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException)
            {
                throw;
            }
            catch (SuspectedException)
            {
                throw;
            }
            catch (CacheException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new GeneralFailureException(e.Message, e);
            }
        }

        /// <summary>
        /// Register Search Entries CQ on all server nodes in the cluster
        /// </summary>
        /// <param name="dests">server nodes</param>
        /// <param name="query">name of the cq</param>
        /// <param name="clientUniqueId">client unique id</param>
        /// <param name="clientId">client id</param>
        /// <param name="notifyAdd">notify add</param>
        /// <param name="notifyUpdate">notify update</param>
        /// <param name="notifyRemove">notify remove</param>
        /// <param name="excludeSelf">whether to update local cache or not</param>
        protected void Cluster_RegisterSearchEnteriesCQ(System.Collections.ArrayList dests, ContinuousQuery query, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, bool excludeSelf, OperationContext operationContext, QueryDataFilters datafilters)
        {

            try
            {
                byte opcode = (byte)OpCodes.RegisterCQ;
                Object[] parameters = { query, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters };

                Function func = new Function(opcode, parameters, excludeSelf);
                func.Cancellable = true;
                ClusterHelper.ValidateResponses(Cluster.Multicast(dests, func, GroupRequest.GET_ALL, false, Cluster.Timeout * 10), null, Name, false);
            }
            catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException)
            {
                throw;
            }
            catch (SuspectedException)
            {
                throw;
            }
            catch (CacheException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new GeneralFailureException(e.Message, e);
            }
        }

        #endregion

        #endregion

        #region ---------------- Replication Managment ----------------

        internal override bool ReplicateToBridge
        {
            get
            {
                if (Context.BridgeReplicator != null)
                    return CurrentSubCluster.IsCoordinator;

                return false;
            }
        }

        #endregion


        #region ------------------ Bridge Management ------------------

        public override void MakeBridgeTargetCacheActive(bool makeActive)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            if (SubCoordinators.Count > 1)
                Clustered_MakeBridgeTargetCacheActive(SubCoordinators, makeActive);
            else
            {
                object[] args = { makeActive };
                handleMakeBridgeTargetCacheActive(args);
            }
        }
        #endregion
    }
}
