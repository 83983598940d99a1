using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Hook;
using Alachisoft.NCache.WebManager.State.Management;
using Alachisoft.NCache.WebManager.State.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.WebManager.State.Utility
{
    /// <summary>
    /// Provides helper methods to manage <see cref="SessionCacheManager"/> instances relevant to the web application.
    /// </summary>
    public static class SessionCacheManagerHelper
    {
        #region Fields (Thread-safe)

        /// <summary>
        /// The state store (thread-safe) for <see cref="SessionCacheManager"/> instances.
        /// </summary>
        private static readonly IDictionary<string, SessionCacheManager> _sessionStore;

        /// <summary>
        /// The state id store in the inverse direction (thread-safe) for <see cref="SessionCacheManager"/> instances.
        /// </summary>
        private static readonly IDictionary<SessionCacheManager, string> _sessionStoreInverse;
        #endregion
        #region Events

        /// <summary>
        /// Triggered whenever a cache instance is changed. 
        /// </summary>
        public static event CacheChanged CacheChanged;
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes the <see cref="SessionCacheManagerHelper"/> class.
        /// </summary>
        static SessionCacheManagerHelper()
        {
            // Concurrent maps, since many request threads reach these static stores at once.
            _sessionStore = new ConcurrentDictionary<string, SessionCacheManager>();
            // Reverse map from manager instance to the raw session ID, used when a change event
            // arrives.
            _sessionStoreInverse = new ConcurrentDictionary<SessionCacheManager, string>();

            // Subscribe to CacheChanged event to notify observers
            CacheChanged += OnCacheChanged;
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Returns the associated <see cref="SessionCacheManager"/> instance for given identifier or creates one if not exists. 
        /// </summary>
        /// <param name="id">
        /// The identifier for which to retrieve the corresponding <see cref="SessionCacheManager"/> instance.
        /// If not exists a new instance will be created.
        /// </param>
        public static SessionCacheManager GetOrCreateSessionCacheManager(string id, Func<SessionCacheManager> generator)
        {
            // Generate internal session id
            var sessionKey = "SessionCacheManager-" + id;

            // Try to find a SessionCacheManager by given id
            if (!_sessionStore.TryGetValue(sessionKey, out var sesstionCacheManager))
            {
                // ...None found -> create new instance
                sesstionCacheManager = generator.Invoke();
                // A null generator result is rejected before any event wiring or storage takes
                // place.
                if (sesstionCacheManager == null)
                {
                    throw new TypeInitializationException("Generator for 'SessionCacheManager' returned an invalid or null instance.", null);
                }

                // Add 'CacheChanged' event
                sesstionCacheManager.CacheChanged += CacheChanged;

                // Store and map SessionCacheManager (str <-> inst) for use
                _sessionStore[sessionKey] = sesstionCacheManager;
                // Stores the unprefixed id so persistence uses the plain session ID.
                _sessionStoreInverse[sesstionCacheManager] = id;

            }

            // Return
            return sesstionCacheManager;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Handles the <see cref="CacheManagerBase.CacheChanged"/> event.
        /// Updates the persistent cache information according to the given changes.
        /// </summary>
        /// <param name="hook">The hook instance that was responsible for triggering this method.</param>
        /// <param name="manager">The sender instance.</param>
        /// <param name="changeType">Specifies the type of change.</param>
        private static void OnCacheChanged(ICacheUpdateOperationHook hook, CacheManagerBase manager, CacheChangeType changeType)
        {
            // Abort if there is no reference to the cache
            if (manager == null)
            {
                // A change without a manager carries nothing to persist.
                return;
            }

            // Abort if this class doesn't support persistent state
            if (!(hook is IPersistentStateStore store))
            {
                // Persistence happens only when the hook also implements the persistent store.
                return;
            }

            // Get state id
            var stateId = GetStateId(manager);

            // Create the state model
            var configId = manager.CacheSettings.ConfigID;
            // Name and configuration ID are enough for removals; adds also need node data.
            var cacheName = manager.CacheName;

            // Stays null when the manager type does not match its topology, and then nothing is
            // persisted.
            CacheState state = null;

            // Change persistent state according to event type
            switch (changeType)
            {
                // Notified cache was created or updated - persist all cache information
                case CacheChangeType.Add:
                case CacheChangeType.Update:

                    // The topology string decides which state type is built; any value other than
                    // local or client counts as clustered.
                    switch (manager.CacheSettings.CacheSettings.CacheTopology.Topology)
                    {
                        case "local-cache":
                            if (manager is LocalCacheManager localCacheManager)
                            {
                                // A local cache is recorded with the server IP of its manager.
                                state = new LocalCacheState(configId, cacheName, localCacheManager.ServerIP);
                            }
                            break;
                        case "client-cache":
                            if (manager is ClientCacheManager clientCacheManager)
                            {
                                // A client cache is likewise recorded with its single server IP.
                                state = new ClientCacheState(configId, cacheName, clientCacheManager.ServerIP);                          
                            }
                            break;
                        default:
                            if (manager is ClusterCacheManager clusterCacheManager)
                            {
                                // A clustered cache is recorded with the IPs of all configured
                                // server nodes.
                                state = new ClusteredCacheState(configId, cacheName, GetServerNodes(clusterCacheManager));                              
                            }
                            break;
                    }
                    if (state != null)
                    {
                        // Skipped when the manager and topology disagree, so no half-built state
                        // reaches the store.
                        store.AddOrUpdateState(stateId, (dynamic)state);
                    }
                    break;

                // Notified cache was removed - only persist cache name and configuration id
                case CacheChangeType.Remove:

                    // Removal needs no node data, so the state is built from name and
                    // configuration ID alone, whatever the manager type.
                    switch (manager.CacheSettings.CacheSettings.CacheTopology.Topology)
                    {
                        case "local-cache":
                            store.RemoveState(stateId, new LocalCacheState(configId, cacheName));
                            break;
                        case "client-cache":
                            store.RemoveState(stateId, new ClientCacheState(configId, cacheName));
                            break;
                        default:
                            store.RemoveState(stateId, new ClusteredCacheState(configId, cacheName));
                            break;
                    }                    
                    break;
            }
        }

        /// <summary>
        /// Returns the state id of corresponding <see cref="SessionCacheManager"/> of given <see cref="CacheManagerBase"/> instance.
        /// </summary>
        /// <param name="manager">The cache manager to retrieve the state id for.</param>
        /// <returns>The unique state id or <c>null</c> if corresponding <see cref="SessionCacheManager"/> can't be determined.</returns>
        private static string GetStateId(CacheManagerBase manager)
        {
            // Scans every session for one that holds or once held the manager; the first match is
            // used.
            foreach (var sessionCacheManager in _sessionStoreInverse.Keys)
            {
                // Matching also forgets a removed manager, so the lookup succeeds once per
                // removal.
                if (sessionCacheManager.EverContained(manager))
                {
                    return _sessionStoreInverse[sessionCacheManager];
                }
            }

            // Null when no session claims the manager; the store is still called with it.
            return null;
        }

        /// <summary>
        /// Returns the client node ips from the given <see cref="ClusterCacheManager"/>
        /// </summary>
        private static IEnumerable<string> GetClientNodes(ClusterCacheManager manager)
        {
            // A null manager gives an empty sequence instead of an exception.
            if (manager == null)
            {
                return Array.Empty<string>();
            }

            // Client nodes may be absent from the deployment, which also gives an empty result.
            var clientNodes = manager.CacheSettings.CacheDeployment.ClientNodes;
            if (clientNodes == null)
            {
                return Array.Empty<string>();
            }

            // Lazy query; it is evaluated each time it is enumerated.
            return from clientNode in clientNodes.NodesList
                   select clientNode.Name;
        }

        /// <summary>
        /// Returns the server node ips from the given <see cref="ClusterCacheManager"/>
        /// </summary>
        private static IEnumerable<string> GetServerNodes(ClusterCacheManager manager)
        {
            // A null manager gives an empty sequence.
            if (manager == null)
            {
                return Array.Empty<string>();
            }

            // Lazy query over the server list; the state constructor copies it into a list at
            // once.
            return from serverNode in manager.CacheSettings.CacheDeployment.Servers.ServerNodeList
                   select serverNode.IP;
        }
        #endregion
    }
}
