using Alachisoft.NCache.Bridging.Configuration;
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
    /// Provides helper methods to manage <see cref="SessionBridgeManager"/> instances relevant to the web application.
    /// </summary>
    public static class SessionBridgeManagerHelper
    {
        #region Fields (Thread-safe)

        /// <summary>
        /// The state store (thread-safe) for <see cref="SessionBridgeManager"/> instances.
        /// </summary>
        private static readonly IDictionary<string, SessionBridgeManager> _sessionStore;

        /// <summary>
        /// The state id store in the inverse direction (thread-safe) for <see cref="SessionBridgeManager"/> instances.
        /// </summary>
        private static readonly IDictionary<SessionBridgeManager, string> _sessionStoreInverse;
        #endregion
        #region Events

        /// <summary>
        /// Triggered whenever a bridge instance is changed. 
        /// </summary>
        public static event BridgeChanged BridgeChanged;
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes the <see cref="SessionBridgeManagerHelper"/> class.
        /// </summary>
        static SessionBridgeManagerHelper()
        {
            // Both maps are concurrent because requests from many sessions call the helper at
            // once.
            _sessionStore = new ConcurrentDictionary<string, SessionBridgeManager>();
            // The inverse map lets a change event find its session ID from a manager instance,
            // without scanning keys for the string.
            _sessionStoreInverse = new ConcurrentDictionary<SessionBridgeManager, string>();

            // Subscribe to BridgeChanged event to notify observers
            BridgeChanged += OnBridgeChanged;
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Returns the associated <see cref="SessionBridgeManager"/> instance for given identifier or creates one if not exists. 
        /// </summary>
        /// <param name="id">
        /// The identifier for which to retrieve the corresponding <see cref="SessionBridgeManager"/> instance.
        /// If not exists a new instance will be created.
        /// </param>
        public static SessionBridgeManager GetOrCreateSessionBridgeManager(string id, Func<SessionBridgeManager> generator)
        {
            // Generate internal session id
            var sessionKey = "SessionBridgeManager-" + id;

            // Try to find a SessionBridgeManager by given id
            if (!_sessionStore.TryGetValue(sessionKey, out var sesstionBridgeManager))
            {
                // ...None found -> create new instance
                sesstionBridgeManager = generator.Invoke();
                // A null manager would make later event wiring and the inverse map fail, so it is
                // rejected here.
                if (sesstionBridgeManager == null)
                {
                    throw new TypeInitializationException("Generator for 'SessionBridgeManager' returned an invalid or null instance.", null);
                }

                // Add 'BridgeChanged' delegates
                sesstionBridgeManager.BridgeChanged += BridgeChanged;

                // Store and map SessionBridgeManager (str <-> inst) for use
                _sessionStore[sessionKey] = sesstionBridgeManager;
                // Maps back to the raw id, not the prefixed key, so GetStateId returns the
                // caller's session ID.
                _sessionStoreInverse[sesstionBridgeManager] = id;

            }

            // Return
            return sesstionBridgeManager;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Handles the <see cref="BridgeManager.BridgeChanged"/> event.
        /// Updates the persistent bridge information according to the given changes.
        /// </summary>
        /// <param name="hook">The hook instance that was responsible for triggering this method.</param>
        /// <param name="manager">The sender instance.</param>
        /// <param name="changeType">Specifies the type of change.</param>
        private static void OnBridgeChanged(IBridgeUpdateOperationHook hook, BridgeManager manager, BridgeChangeType changeType)
        {
            // Abort if there is no reference to the bridge
            if (manager == null)
            {
                // Without a manager there is nothing to build state from, so the event is ignored.
                return;
            }

            // Abort if this class doesn't support persistent state
            if (!(hook is IPersistentStateStore persistentStore))
            {
                // Only hooks that also act as a persistent store can record changes; any other
                // hook silently skips persistence.
                return;
            }

            // Get state id
            var stateId = GetStateId(manager);

            // Create the state model
            var bridgeName = manager.BridgeName;
            // The configuration ID is read here before the switch, so a manager without settings
            // fails even for removals.
            var configId = manager.BridgeSettings.ConfigID;
            // Node names come from one comma-separated string, for example "a, b" gives "a" and
            // "b".
            var bridgeNodes = GetBridgeNodes(manager.BridgeSettings.BridgeNodes);
            var state = new BridgeState(configId, bridgeName, bridgeNodes);

            // Change persistent state according to event type
            switch (changeType)
            {
                // Notified bridge was created or updated
                case BridgeChangeType.Add:
                case BridgeChangeType.Update:

                    // Add and Update share one path because the store replaces any existing entry
                    // for the same state.
                    persistentStore.AddOrUpdateState(stateId, state);
                    break;

                // Notified bridge was removed
                case BridgeChangeType.Remove:

                    // The full state is passed on removal so the store can identify which bridge
                    // to drop.
                    persistentStore.RemoveState(stateId, state);
                    break;
            }
        }

        /// <summary>
        /// Returns the state id of corresponding <see cref="SessionBridgeManager"/> of given <see cref="BridgeManager"/> instance.
        /// </summary>
        /// <param name="manager">The bridge manager to retrieve the state id for.</param>
        /// <returns>The unique state id or <c>null</c> if corresponding <see cref="SessionBridgeManager"/> can't be determined.</returns>
        private static string GetStateId(BridgeManager manager)
        {
            // Linear scan over all sessions; the first session that holds or once held the manager
            // wins.
            foreach (var sessionBridgeManager in _sessionStoreInverse.Keys)
            {
                // EverContained also forgets a removed manager by default, so a second lookup for
                // the same removed bridge returns null.
                if (sessionBridgeManager.EverContained(manager))
                {
                    return _sessionStoreInverse[sessionBridgeManager];
                }
            }

            // A null result means no session owns the manager; the store still receives the call
            // with a null ID.
            return null;
        }

        /// <summary>
        /// Returns the bridge nodes from comma separated string.
        /// </summary>
        private static IEnumerable<string> GetBridgeNodes(string bridgeNodes)
        {
            // Null or empty input yields an empty list rather than a single empty node name.
            if (string.IsNullOrEmpty(bridgeNodes))
            {
                return Array.Empty<string>();
            }

            // Entries are trimmed but not filtered, so "a,,b" still yields an empty middle entry.
            return from bridgeNode in bridgeNodes.Split(',')
                   select bridgeNode.Trim();
        }
        #endregion
    } 
}
