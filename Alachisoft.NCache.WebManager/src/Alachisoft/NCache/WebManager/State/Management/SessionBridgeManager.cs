using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.WebManager.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Alachisoft.NCache.PremiseProvider.Hook;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;

namespace Alachisoft.NCache.WebManager.State.Management
{
    /// <summary>
    /// Provides a manager of <see cref="BridgeManager"/> instances relevant to the web application.
    /// </summary>
    public class SessionBridgeManager
    {
        #region Fields

        /// <summary>
        /// The bridge update operation hook to access for example the user session.  
        /// </summary>
        private readonly IBridgeUpdateOperationHook _bridgeUpdateOperationHook;

        /// <summary>
        /// Triggered whenever a bridge instance is changed. 
        /// </summary>
        public BridgeChanged BridgeChanged;

        #region NotThreadSafe
        /// <summary>
        /// The connected bridge managers in local context.
        /// </summary>
        public IDictionary<string, BridgeManager> _bridgeManagers;


        /// <summary>
        /// The removed bridge managers in local context. 
        /// </summary>
        public IDictionary<string, BridgeManager> _removedBridgeManagers;

        #endregion
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionBridgeManager"/> class.
        /// </summary>
        /// <param name="bridgeUpdateOperationHook">The bridge update operation hook to access for example the user session. </param>
        public SessionBridgeManager(IBridgeUpdateOperationHook bridgeUpdateOperationHook)
        {
            // The same hook is given to every bridge manager created here and passed along with
            // each change event.
            _bridgeUpdateOperationHook = bridgeUpdateOperationHook;

            // Plain dictionaries, not thread-safe, so concurrent requests in one session can
            // corrupt them.
            _bridgeManagers = new Dictionary<string, BridgeManager>();
            // Keeps removed managers so later change events can still be traced back to this
            // session.
            _removedBridgeManagers = new Dictionary<string, BridgeManager>();
        }
        #endregion
        #region Methods
        /// <summary>
        /// Creates the bridge with the given configuration ID and configuration.
        /// </summary>
        /// <param name="bridgeConfiguration">the bridge configuration</param>
        /// <param name="logger">logger for logging information</param>
        /// <returns>BridgeManager responsible for performing operations on bridge</returns>

        public BridgeManager CreateOrGetBridgeManager(BridgeConfiguration bridgeConfiguration, ILogger logger)
        {
            // One manager per configuration ID; repeated calls reuse the existing instance.
            if (!_bridgeManagers.TryGetValue(bridgeConfiguration.ConfigID, out var bridgeManager))
            {
                // The manager is built on shared node and communicator singletons.
                bridgeManager = new BridgeManager(bridgeConfiguration, BridgeNodeManager.Instance, UICommunicator.Instance, logger)
                {
                    Hook = _bridgeUpdateOperationHook,
                };

                // Its events are wired before Initialize, so changes raised during initialization
                // still reach the handlers.
                bridgeManager.BridgeChanged += BridgeChanged;
                // If Initialize throws, the manager is not stored and no Add event fires.
                bridgeManager.Initialize();

                // Stored before the Add event so that the handler's session lookup can find it.
                _bridgeManagers[bridgeConfiguration.ConfigID] = bridgeManager;
                // Null-conditional call, since no handlers may be attached yet.
                BridgeChanged?.Invoke(_bridgeUpdateOperationHook, bridgeManager, BridgeChangeType.Add);
            }

            return bridgeManager;
        }

        /// <summary>
        /// Returns the keys/identifiers of the instantiated bridge managers.
        /// </summary>
        public ICollection<string> GetBridgeConfigKeys()
        {
            // Returns a live view of the keys, so it changes as bridges are added or removed.
            return _bridgeManagers.Keys;
        }

        /// <summary>
        /// Returns the instantiated bridge manager associated with the specified unique id.
        /// </summary>
        /// <param name="configID">The unique id of the bridge.</param>
        /// <returns>An instance of <see cref="BridgeManager"/>.</returns>
        /// <exception cref="BridgeNotFoundException">If no associated bridge manager instance with given id was found.</exception>
        public BridgeManager GetBridgeManager(string configID)
        {
            // Null, empty or whitespace IDs fail the same way as an unknown ID.
            if (string.IsNullOrEmpty(configID?.Trim()) || !_bridgeManagers.TryGetValue(configID, out var bridgeManager))
            {
                //No local bridge with the given name was found.
                throw new BridgeNotFoundException(string.Empty, configID);
            }

            return bridgeManager;
        }

        /// <summary>
        /// Removes the instantiated bridge manager with the specified unique id from the internal collection.
        /// </summary>
        /// <param name="configID">An unique id of the bridge.</param>
        public void RemoveBridgeManager(string configID)
        {
            // A second removal of the same ID returns quietly and raises no event.
            if (!_bridgeManagers.TryGetValue(configID, out var manager) || !_bridgeManagers.Remove(configID))
            {
                return;
            }
            // Recorded before the event so the handler can still trace the manager to this
            // session.
            _removedBridgeManagers[configID] = manager;

            // Raised after the removal, so Contains is false and only EverContained succeeds.
            BridgeChanged?.Invoke(_bridgeUpdateOperationHook, manager, BridgeChangeType.Remove);
        }

        /// <summary>
        /// Gets the bridge detail 
        /// </summary>
        /// <returns>List of bridges</returns>
        public IDictionary<string, BridgeDetails> GetExistingBridges()
        {
            IDictionary<string, BridgeDetails> existingbridges = new Dictionary<string, BridgeDetails>();
            // Stays null when no bridge node is reachable or reading fails.
            HashSet<string> bridgesOnDisk = null;
            string localNodeIP = null;
            try
            {
                BridgeNode bridgeNode = null;
                var localIPAddresses = Helper.GetLocalIPAddress();
                // Tries local addresses in order and stops at the first that yields a node.
                for (int i = 0; i < localIPAddresses.Count; i++)
                {
                    try
                    {
                        // Failures on one address are swallowed so the next address can be tried.
                        bridgeNode = BridgeNodeManager.Instance.CreateOrGet(localIPAddresses[i]);
                    }
                    catch
                    {
                    }
                    if (bridgeNode != null)
                    {
                        localNodeIP = localIPAddresses[i];
                        break;
                    }
                }

                if (bridgeNode != null)
                {
                    // Blocks the thread on an asynchronous call.
                    var bridgeConfigurations = bridgeNode.GetAllBridgesConfigurationAsync(default).Result;
                    bridgesOnDisk = new HashSet<string>();
                    foreach (BridgeConfiguration config in bridgeConfigurations)
                    {
                        bridgesOnDisk.Add(config.ConfigID);
                    }
                }
            }
            catch
            {
                // Any failure leaves the disk set unknown, and the method still lists the local
                // bridges.
                bridgesOnDisk = null;
            }

            // Only managers held in memory are listed; one hosted on the local node is skipped when that
            // node's stored set is known and no longer holds it.
            foreach (var item in _bridgeManagers)
            {
                if (bridgesOnDisk != null && !bridgesOnDisk.Contains(item.Key) &&
                    item.Value.BridgeSettings.GetBridgeNodeList().Contains(localNodeIP))
                    continue;

                var servers = item.Value.GetBridgeServerStatus();

                BridgeDetails bridge = new BridgeDetails
                {
                    ConfigId = item.Value.BridgeSettings.ConfigID,
                    Name = item.Value.BridgeName,
                    ServerInfos = servers
                };

                // Duplicate cache IDs keep the first entry only.
                foreach (var targetCache in item.Value.BridgeSettings.TargetCacheConfigList)
                {
                    BridgeCacheDetails bridgeCacheDetails = new BridgeCacheDetails
                    {
                        Name = targetCache.CacheID,
                        Status = targetCache.Status
                    };

                    if (bridge.BridgeCaches == null)
                    {
                        bridge.BridgeCaches = new Dictionary<string, BridgeCacheDetails>();
                    }

                    if (!bridge.BridgeCaches.ContainsKey(targetCache.CacheID))
                    {
                        bridge.BridgeCaches.Add(targetCache.CacheID, bridgeCacheDetails);
                    }
                }
                // Keyed by configuration ID, which is unique since the source dictionary is keyed
                // by it too.
                existingbridges.Add(bridge.ConfigId, bridge);
            }

            return existingbridges;
        }
        /// <summary>
        /// Determines whether given <see cref="BridgeManager"/> exists in the current <see cref="SessionBridgeManager"/>.
        /// </summary>
        /// <param name="manager">The manager to check existence for.</param>
        /// <returns><c>true</c> if given instance exists; otherwise, <c>false</c>.</returns>
        /// <remarks>GetHashCode is used instead of reference equal.</remarks>
        public bool Contains(BridgeManager manager)
        {
            // Hash codes are compared rather than references, so equality depends on how the
            // manager defines GetHashCode.
            return manager != null &&
                   _bridgeManagers.TryGetValue(manager.BridgeSettings.ConfigID, out var cacheManager) &&
                   cacheManager.GetHashCode() == manager.GetHashCode();
        }

        /// <summary>
        /// Determines whether given <see cref="BridgeManager"/> was ever contained in the current <see cref="SessionBridgeManager"/>.
        /// </summary>
        /// <param name="manager">The manager to check existence for.</param>
        /// <param name="forgetWhenFound">A value indicating whether to forget the formerly existence of the given instance if contained.</param>
        /// <returns><c>true</c> if given instance was contained; otherwise, <c>false</c>.</returns>
        public bool EverContained(BridgeManager manager, bool forgetWhenFound = true)
        {
            // A null manager is treated as never contained.
            if (manager == null)
            {
                return false;
            }

            // Check if manager exists
            if (Contains(manager))
            {
                return true;
            }

            // Check if managers was contained
            if (_removedBridgeManagers.TryGetValue(manager.BridgeSettings.ConfigID, out var removedBridgeManager) && 
                 removedBridgeManager == manager)
            {
                // Forget bridge manager if desired
                if (forgetWhenFound)
                {
                    _removedBridgeManagers.Remove(manager.BridgeSettings.ConfigID);
                }
                
                // By default the removal record is forgotten, so a second lookup for the same
                // manager returns false.
                return true;
            }

            // Manager was never contained
            return false;
        }

        /// <summary>
        /// Returns list of <see cref="NotificationInfo"/> for all bridges and their respective targets
        /// </summary>
        public List<NotificationInfo> GetNotifications()
        {
            List<NotificationInfo> notifications = new List<NotificationInfo>();

            foreach (var manager in _bridgeManagers)
            {
                // Collects notifications from every bridge held in memory.
                notifications.AddRange(manager.Value.GetNotification());
            }

            return notifications;
        }

       
        #endregion
    }
}
