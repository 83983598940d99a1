/*
 * Stores and reads, for each state id, the bridges and local, client and clustered caches
 * registered under it, opening a new DataContext for every operation. The constructor loads the
 * cache-type table once into a name-to-id map. Every public method first turns its typed state or
 * enum into one of those ids and then queries with it. Each entry is a CacheInfo row holding the
 * name, config id and comma-joined node list, linked to a state id by a CacheStateInformation row.
 * StateIdTrack rows record which state id and type pairs have been seen, and IsFirstSession checks
 * them. Errors inside the database work are logged and returned as false, null or a partial list
 * rather than thrown.
 */
using Alachisoft.NCache.PremiseProvider.Hook;
using Alachisoft.NCache.WebManager.State.Model;
using QuaroTix.DataSource.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CacheType = Alachisoft.NCache.WebManager.State.Model.CacheType;

namespace Alachisoft.NCache.WebManager.State
{
    /// <summary>
    /// Apart from the logger and the type map, the instance keeps no state between calls, and each
    /// call uses its own short-lived DataContext.
    /// </summary>
    internal sealed class PersistentStateSqliteStore : IPersistentStateStore, ICacheUpdateOperationHook, IBridgeUpdateOperationHook
    {
        #region Constants

        /// <summary>
        /// These are the values expected in the cache-type table's name column. The constructor
        /// accepts only these four, and they are the only keys of the type map.
        /// </summary>
        private const string CacheTypeBridge = "bridge";
        private const string CacheTypeLocalCache = "localcache";
        private const string CacheTypeClientCache = "clientcache";
        private const string CacheTypeClusteredCache = "clusteredcache";

        /// <summary>
        /// Joins node names into the CacheNodes column and splits them back on reading, so a node
        /// name that itself contains a comma comes back as two names.
        /// </summary>
        private const char NodeParsingToken = ',';

        #endregion

        #region Fields, Ctor

        private readonly ILogger<IPersistentStateStore> _logger;

        /// <summary>
        /// Filled once in the constructor and only read afterwards. Every lookup uses the indexer,
        /// so a name that was not loaded throws KeyNotFoundException. In the Get and AddOrUpdate
        /// methods that happens inside try and is logged, while in IsFirstSession and RemoveState
        /// it reaches the caller.
        /// </summary>
        private readonly IDictionary<string, long> _cacheType_TypeToIdMap = new Dictionary<string, long>();

        public PersistentStateSqliteStore(ILogger<IPersistentStateStore> logger)
        {
            _logger = logger;

            // Any failure, including the unknown-type exception below, is logged and swallowed, so
            // construction still completes. Types read before the failure stay in the map and the
            // rest are missing.
            try
            {
                using (DataContext context = new DataContext())
                {
                    // The identity Select just enumerates every CacheType row.
                    foreach (var cacheType in context.CacheType.Select(cacheType => cacheType))
                    {
                        switch (cacheType.CacheType1)
                        {
                            case CacheTypeBridge:
                            case CacheTypeLocalCache:
                            case CacheTypeClientCache:
                            case CacheTypeClusteredCache:

                                _cacheType_TypeToIdMap[cacheType.CacheType1] = cacheType.Id;

                                break;

                            // A row whose name is none of the four constants stops loading at that
                            // point.
                            default:

                                throw new Exception("Unhandled cache type encountered while loading data from database.");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }
        }

        #endregion

        #region IPersistentStateStore Implementation

        /// <summary>
        /// Returns true when no StateIdTrack row exists yet for this state id and type. An enum
        /// value outside the four listed is looked up as a local cache.
        /// </summary>
        public bool IsFirstSession(string stateId, CacheType cacheType)
        {
            // A null or empty id gives false, the same answer as an id that has already been seen.
            if (string.IsNullOrEmpty(stateId))
            {
                return false;
            }

            long cacheTypeId = cacheType switch
            {
                CacheType.Bridge => _cacheType_TypeToIdMap[CacheTypeBridge],
                CacheType.Local => _cacheType_TypeToIdMap[CacheTypeLocalCache],
                CacheType.Client => _cacheType_TypeToIdMap[CacheTypeClientCache],
                CacheType.Clustered => _cacheType_TypeToIdMap[CacheTypeClusteredCache],

                _ => _cacheType_TypeToIdMap[CacheTypeLocalCache],
            };

            return IsFirstSessionInternal(stateId, cacheTypeId);
        }

        /// <summary>
        /// AddOrUpdateStateInternal also calls this with an id it has already mapped. It opens its
        /// own DataContext, so it sees only saved rows and not additions still pending in the
        /// caller's context.
        /// </summary>
        private bool IsFirstSessionInternal(string stateId, long cacheTypeId)
        {
            if (string.IsNullOrEmpty(stateId))
            {
                return false;
            }

            try
            {
                using (DataContext context = new DataContext())
                {
                    // The loop is an existence test: the first matching row returns false at once,
                    // and finishing the loop means no row matched.
                    foreach (var _ in context.StateIdTrack.Where(stateIdTrack => stateIdTrack.StateId == stateId && stateIdTrack.CacheTypeId == cacheTypeId))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                // A database error also gives false, so the caller treats the id as already seen.
                _logger.LogError(exception, exception.Message);
            }

            return false;
        }

        /// <summary>
        /// Each overload maps its state class to a type id and passes the state's ConfigId. A null
        /// state returns false without touching the database.
        /// </summary>
        public bool RemoveState(string stateId, BridgeState bridgeState)
        {
            if (bridgeState == null)
            {
                return false;
            }

            return RemoveStateInternal(stateId, bridgeState.ConfigId, _cacheType_TypeToIdMap[CacheTypeBridge]);
        }

        public bool RemoveState(string stateId, LocalCacheState localCacheState)
        {
            if (localCacheState == null)
            {
                return false;
            }

            return RemoveStateInternal(stateId, localCacheState.ConfigId, _cacheType_TypeToIdMap[CacheTypeLocalCache]);
        }

        public bool RemoveState(string stateId, ClientCacheState clientCacheState)
        {
            if (clientCacheState == null)
            {
                return false;
            }

            return RemoveStateInternal(stateId, clientCacheState.ConfigId, _cacheType_TypeToIdMap[CacheTypeClientCache]);
        }

        public bool RemoveState(string stateId, ClusteredCacheState clusteredCacheState)
        {
            if (clusteredCacheState == null)
            {
                return false;
            }

            return RemoveStateInternal(stateId, clusteredCacheState.ConfigId, _cacheType_TypeToIdMap[CacheTypeClusteredCache]);
        }

        /// <summary>
        /// Deletes one matching CacheInfo and its link row for this state id, config id and type.
        /// Returns true only when a pair was found and deleted, and false for empty input, no match
        /// or an error.
        /// </summary>
        private bool RemoveStateInternal(string stateId, string configId, long cacheTypeId)
        {
            if (string.IsNullOrEmpty(stateId) || string.IsNullOrEmpty(configId))
            {
                return false;
            }

            try
            {
                using (DataContext context = new DataContext())
                {
                    // The query runs lazily as foreach enumerates it. Because the loop returns
                    // after the first save, only the first matching pair is removed and any
                    // further matches stay in the database.
                    foreach (var (cacheStateInformation, cacheInfo) in QueryCacheInfoForRemoval(context, stateId, configId, cacheTypeId))
                    {
                        // Both rows are marked for deletion and committed together by the single
                        // SaveChanges below.
                        context.CacheInfo.Remove(cacheInfo);
                        context.CacheStateInformation.Remove(cacheStateInformation);

                        context.SaveChanges();

                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return false;
        }

        public bool AddOrUpdateState(string stateId, BridgeState bridgeState)
        {
            return AddOrUpdateStateInternal(stateId, bridgeState);
        }

        public bool AddOrUpdateState(string stateId, LocalCacheState localCacheState)
        {
            return AddOrUpdateStateInternal(stateId, localCacheState);
        }

        public bool AddOrUpdateState(string stateId, ClientCacheState clientCacheState)
        {
            return AddOrUpdateStateInternal(stateId, clientCacheState);
        }

        public bool AddOrUpdateState(string stateId, ClusteredCacheState clusteredCacheState)
        {
            return AddOrUpdateStateInternal(stateId, clusteredCacheState);
        }

        /// <summary>
        /// Inserts or updates one entry. For example, a ClusteredCacheState whose CacheType is
        /// Clustered and whose nodes are ["n1 ", " n2"] gets the clusteredcache id and the nodes
        /// "n1,n2". If a row with the same state id, config id and type exists, only its CacheNodes
        /// is replaced and false is returned. Otherwise new rows are inserted and true is returned.
        /// </summary>
        private bool AddOrUpdateStateInternal(string stateId, CacheStateBase state)
        {
            if (string.IsNullOrEmpty(stateId) || state == null)
            {
                return false;
            }

            try
            {
                string configId = state.ConfigId;

                string cacheName = null;
                string nodes = null;

                // Stays 0, with cacheName and nodes left null, when the state is neither a
                // BridgeState nor a CacheState.
                long cacheTypeId = 0;

                switch (state)
                {
                    case BridgeState bridge:

                        cacheName = bridge.BridgeName;

                        nodes = GetNodesTokenized(bridge.BridgeNodes);

                        cacheTypeId = _cacheType_TypeToIdMap[CacheTypeBridge];

                        break;

                    // For caches, the type id follows the CacheType property, not the runtime
                    // class. Only Client and Clustered get their own ids, and every other value
                    // maps to the local cache id.
                    case CacheState cache:

                        cacheName = cache.CacheName;

                        nodes = GetNodesTokenized(cache);

                        switch (cache.CacheType)
                        {
                            case CacheType.Local:
                                cacheTypeId = _cacheType_TypeToIdMap[CacheTypeLocalCache];
                                break;

                            case CacheType.Client:
                                cacheTypeId = _cacheType_TypeToIdMap[CacheTypeClientCache];
                                break;

                            case CacheType.Bridge:
                                cacheTypeId = _cacheType_TypeToIdMap[CacheTypeLocalCache];
                                break;

                            case CacheType.Clustered:
                                cacheTypeId = _cacheType_TypeToIdMap[CacheTypeClusteredCache];
                                break;

                            default:
                                cacheTypeId = _cacheType_TypeToIdMap[CacheTypeLocalCache];
                                break;
                        }

                        break;
                }

                using (DataContext context = new DataContext())
                {
                    // Update path: the first match gets the new node string and the method returns
                    // false, so here false means updated rather than failed. CacheName is left
                    // unchanged.
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, configId, cacheTypeId))
                    {
                        cacheInfo.CacheNodes = nodes;

                        context.SaveChanges();

                        return false;
                    }

                    // Insert path: CacheInfo is saved first so that the database assigns the Id
                    // the link row needs.
                    var newCacheInfo = new QuaroTix.DataSource.Models.CacheInfo
                    {
                        CacheName = cacheName,
                        CacheNodes = nodes,
                        ConfigId = configId,
                        CacheTypeId = cacheTypeId
                    };

                    context.CacheInfo.Add(newCacheInfo);
                    context.SaveChanges();

                    var newStateInfo = new QuaroTix.DataSource.Models.CacheStateInformation
                    {
                        StateId = stateId,
                        CacheTypeId = cacheTypeId,
                        CacheInfoId = newCacheInfo.Id
                    };

                    // The track row is added only the first time this state id and type are seen,
                    // judged from saved data. It is committed together with the link row by the
                    // SaveChanges below.
                    if (IsFirstSessionInternal(stateId, cacheTypeId))
                    {
                        context.StateIdTrack.Add(new StateIdTrack
                        {
                            StateId = stateId,
                            CacheTypeId = cacheTypeId
                        });
                    }

                    context.CacheStateInformation.Add(newStateInfo);
                    context.SaveChanges();

                    return true;
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);

                return false;
            }
        }

        /// <summary>
        /// Returns null for an empty id. Otherwise it returns a list that is empty when nothing
        /// matches and holds only the rows read so far if an error occurs mid-read.
        /// </summary>
        public IList<LocalCacheState> GetLocalCaches(string stateId)
        {
            if (string.IsNullOrEmpty(stateId))
            {
                return null;
            }

            List<LocalCacheState> list = new List<LocalCacheState>();

            try
            {
                using (DataContext context = new DataContext())
                {
                    // The map lookup and the lazy query both run inside try, so a missing type or
                    // a database error is logged instead of thrown.
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, _cacheType_TypeToIdMap[CacheTypeLocalCache]))
                    {
                        list.Add(GetLocalCacheState(cacheInfo));
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return list;
        }

        /// <summary>
        /// Returns the first matching entry. It returns null for empty input, no match or an error.
        /// </summary>
        public LocalCacheState GetLocalCache(string stateId, string configId)
        {
            if (string.IsNullOrEmpty(stateId) || string.IsNullOrEmpty(configId))
            {
                return null;
            }

            try
            {
                using (DataContext context = new DataContext())
                {
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, configId, _cacheType_TypeToIdMap[CacheTypeLocalCache]))
                    {
                        return GetLocalCacheState(cacheInfo);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return null;
        }

        /// <summary>
        /// A local cache keeps one node: the first piece after splitting, or null when CacheNodes
        /// is empty.
        /// </summary>
        private LocalCacheState GetLocalCacheState(QuaroTix.DataSource.Models.CacheInfo info)
        {
            if (info == null)
            {
                return null;
            }

            return new LocalCacheState(info.ConfigId, info.CacheName, GetNodesDetokenized(info.CacheNodes).FirstOrDefault());
        }

        /// <summary>
        /// Works like GetLocalCaches, but for bridge rows.
        /// </summary>
        public IList<BridgeState> GetBridges(string stateId)
        {
            if (string.IsNullOrEmpty(stateId))
            {
                return null;
            }

            List<BridgeState> list = new List<BridgeState>();

            try
            {
                using (DataContext context = new DataContext())
                {
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, _cacheType_TypeToIdMap[CacheTypeBridge]))
                    {
                        list.Add(GetBridgeState(cacheInfo));
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return list;
        }

        public BridgeState GetBridge(string stateId, string configId)
        {
            if (string.IsNullOrEmpty(stateId) || string.IsNullOrEmpty(configId))
            {
                return null;
            }

            try
            {
                using (DataContext context = new DataContext())
                {
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, configId, _cacheType_TypeToIdMap[CacheTypeBridge]))
                    {
                        return GetBridgeState(cacheInfo);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return null;
        }

        private BridgeState GetBridgeState(QuaroTix.DataSource.Models.CacheInfo info)
        {
            if (info == null)
            {
                return null;
            }

            // A bridge keeps every node from the split list.
            return new BridgeState(info.ConfigId, info.CacheName, GetNodesDetokenized(info.CacheNodes));
        }

        /// <summary>
        /// Works like GetLocalCaches, but for client cache rows.
        /// </summary>
        public IList<ClientCacheState> GetClientCaches(string stateId)
        {
            if (string.IsNullOrEmpty(stateId))
            {
                return null;
            }

            List<ClientCacheState> list = new List<ClientCacheState>();

            try
            {
                using (DataContext context = new DataContext())
                {
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, _cacheType_TypeToIdMap[CacheTypeClientCache]))
                    {
                        list.Add(GetClientCacheState(cacheInfo));
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return list;
        }

        public ClientCacheState GetClientCache(string stateId, string configId)
        {
            if (string.IsNullOrEmpty(stateId) || string.IsNullOrEmpty(configId))
            {
                return null;
            }

            try
            {
                using (DataContext context = new DataContext())
                {
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, configId, _cacheType_TypeToIdMap[CacheTypeClientCache]))
                    {
                        return GetClientCacheState(cacheInfo);
                    };
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return null;
        }

        private ClientCacheState GetClientCacheState(QuaroTix.DataSource.Models.CacheInfo info)
        {
            if (info == null)
            {
                return null;
            }

            // A client cache, like a local one, keeps only the first node, or null when there are
            // none.
            return new ClientCacheState(info.ConfigId, info.CacheName, GetNodesDetokenized(info.CacheNodes).FirstOrDefault());
        }

        /// <summary>
        /// Works like GetLocalCaches, but for clustered cache rows.
        /// </summary>
        public IList<ClusteredCacheState> GetClusteredCaches(string stateId)
        {
            if (string.IsNullOrEmpty(stateId))
            {
                return null;
            }

            List<ClusteredCacheState> list = new List<ClusteredCacheState>();

            try
            {
                using (DataContext context = new DataContext())
                {
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, _cacheType_TypeToIdMap[CacheTypeClusteredCache]))
                    {
                        list.Add(GetClusteredCacheState(cacheInfo));
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return list;
        }

        public ClusteredCacheState GetClusteredCache(string stateId, string configId)
        {
            if (string.IsNullOrEmpty(stateId) || string.IsNullOrEmpty(configId))
            {
                return null;
            }

            try
            {
                using (DataContext context = new DataContext())
                {
                    foreach (var cacheInfo in QueryCacheInfoForFetch(context, stateId, configId, _cacheType_TypeToIdMap[CacheTypeClusteredCache]))
                    {
                        return GetClusteredCacheState(cacheInfo);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            return null;
        }

        private ClusteredCacheState GetClusteredCacheState(QuaroTix.DataSource.Models.CacheInfo info)
        {
            if (info == null)
            {
                return null;
            }

            // A clustered cache keeps the full split node list.
            return new ClusteredCacheState(info.ConfigId, info.CacheName, GetNodesDetokenized(info.CacheNodes));
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Joins link rows to CacheInfo on CacheInfoId and requires the type id on both sides. It
        /// returns an unexecuted query, and the caller's enumeration runs it.
        /// </summary>
        private IQueryable<QuaroTix.DataSource.Models.CacheInfo> QueryCacheInfoForFetch(DataContext context, string stateId, long cacheTypeId)
        {
            return context.CacheStateInformation
                .Where(cacheStateInfo => cacheStateInfo.StateId == stateId && cacheStateInfo.CacheTypeId == cacheTypeId)
                .Join(context.CacheInfo, cacheStateInfo => cacheStateInfo.CacheInfoId, cacheInfo => cacheInfo.Id, (cacheStateInfo, cacheInfo) => new { cacheStateInfo, cacheInfo })
                .Where(cacheInfo => cacheInfo.cacheInfo.CacheTypeId == cacheTypeId)
                .Select(cacheInfo => cacheInfo.cacheInfo);
        }

        /// <summary>
        /// Same as the overload above, plus a ConfigId match. Single-entry reads and the update
        /// check in AddOrUpdateStateInternal use it.
        /// </summary>
        private IQueryable<QuaroTix.DataSource.Models.CacheInfo> QueryCacheInfoForFetch(DataContext context, string stateId, string configId, long cacheTypeId)
        {
            return context.CacheStateInformation
                .Where(cacheStateInfo => cacheStateInfo.StateId == stateId && cacheStateInfo.CacheTypeId == cacheTypeId)
                .Join(context.CacheInfo, cacheStateInfo => cacheStateInfo.CacheInfoId, cacheInfo => cacheInfo.Id, (cacheStateInfo, cacheInfo) => new { cacheStateInfo, cacheInfo })
                .Where(cacheInfo => cacheInfo.cacheInfo.CacheTypeId == cacheTypeId && cacheInfo.cacheInfo.ConfigId == configId)
                .Select(cacheInfo => cacheInfo.cacheInfo);
        }

        /// <summary>
        /// Yields each link row together with its CacheInfo as a tuple, so both can be deleted in
        /// one step.
        /// </summary>
        private IQueryable<(CacheStateInformation cacheStateInformation, QuaroTix.DataSource.Models.CacheInfo cacheInfo)> QueryCacheInfoForRemoval(DataContext context, string stateId, long cacheTypeId)
        {
            return context.CacheStateInformation
                .Where(cacheStateInfo => cacheStateInfo.StateId == stateId && cacheStateInfo.CacheTypeId == cacheTypeId)
                .Join(context.CacheInfo, cacheStateInfo => cacheStateInfo.CacheInfoId, cacheInfo => cacheInfo.Id, (cacheStateInfo, cacheInfo) => new { cacheStateInfo, cacheInfo })
                .Where(cacheInfo => cacheInfo.cacheInfo.CacheTypeId == cacheTypeId)
                .Select(cacheInfo => ValueTuple.Create(cacheInfo.cacheStateInfo, cacheInfo.cacheInfo));
        }

        /// <summary>
        /// Adds the ConfigId filter to the removal query, and RemoveStateInternal uses this
        /// overload.
        /// </summary>
        private IQueryable<(CacheStateInformation cacheStateInformation, QuaroTix.DataSource.Models.CacheInfo cacheInfo)> QueryCacheInfoForRemoval(DataContext context, string stateId, string configId, long cacheTypeId)
        {
            return context.CacheStateInformation
                .Where(cacheStateInfo => cacheStateInfo.StateId == stateId && cacheStateInfo.CacheTypeId == cacheTypeId)
                .Join(context.CacheInfo, cacheStateInfo => cacheStateInfo.CacheInfoId, cacheInfo => cacheInfo.Id, (cacheStateInfo, cacheInfo) => new { cacheStateInfo, cacheInfo })
                .Where(cacheInfo => cacheInfo.cacheInfo.CacheTypeId == cacheTypeId && cacheInfo.cacheInfo.ConfigId == configId)
                .Select(cacheInfo => ValueTuple.Create(cacheInfo.cacheStateInfo, cacheInfo.cacheInfo));
        }

        /// <summary>
        /// A local cache contributes its single node and a clustered cache its whole list. Any
        /// other CacheState gets an empty string.
        /// </summary>
        private string GetNodesTokenized(CacheState cacheState)
        {
            switch (cacheState)
            {
                case LocalCacheState local:
                    return GetNodesTokenized(new[] { local.CacheNode });

                case ClusteredCacheState clustered:
                    return GetNodesTokenized(clustered.CacheNodes);

                default:
                    return string.Empty;
            }
        }

        private string GetNodesTokenized(IList<string> nodes)
        {
            // A null or empty list is stored as an empty string, which reads back as an empty
            // list.
            if (nodes == null || nodes.Count == 0)
            {
                return string.Empty;
            }

            // Folds the nodes into one builder through AccumulateNodes, so ["a ", " b"] becomes
            // "a,b".
            return nodes.Aggregate(new StringBuilder(), AccumulateNodes).ToString();
        }

        private IEnumerable<string> GetNodesDetokenized(string nodes)
        {
            if (string.IsNullOrEmpty(nodes))
            {
                return new List<string>();
            }

            // Splits on commas and trims each piece, so "a, b" gives ["a", "b"]. Empty pieces are
            // kept, so "a,,b" gives three items, the middle one empty. The result is lazy and
            // splits again on every enumeration.
            return nodes.Split(NodeParsingToken).Select(node => node.Trim());
        }

        private StringBuilder AccumulateNodes(StringBuilder accumulatedBuilder, string node)
        {
            // A separator goes before each node unless the builder is still empty. So a leading
            // null or blank node leaves no comma, as in [null, "b"] giving "b", while ["a", "",
            // "b"] gives "a,,b".
            if (accumulatedBuilder.Length > 0)
            {
                accumulatedBuilder.Append(NodeParsingToken);
            }

            // A null node appends nothing, because StringBuilder.Append adds no characters for a
            // null string.
            accumulatedBuilder.Append(node?.Trim());

            return accumulatedBuilder;
        }

        #endregion
    }
}
