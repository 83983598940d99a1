/*
 * Keeps the monitoring controllers for one cache and collects their statistics. It connects to the
 * cluster through a WebConnectionManager, and that manager's join and leave callbacks maintain a
 * list of node IP strings. InitializeScreen creates each controller on demand from the screen
 * configuration and keeps it in a server or client dictionary. GetStats then gathers entries from
 * every controller in the chosen dictionary. Logging and event-source calls only take effect once
 * the matching server controller has been created this way.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Provider;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Controller;
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCMonitor.Components
{
    public class MonitorHandler
    {
        /// <summary>
        /// Name passed to the provider factory when the shared provider is first created.
        /// </summary>
        private const string PROVIDER_NAME = "ncache-provider";
        /// <summary>
        /// Keyed by the controller name from the screen configuration, so each controller name maps
        /// to at most one instance.
        /// </summary>
        protected Dictionary<string, IController> _serverControllers;
        protected Dictionary<string, IController> _clientControllers;
        protected List<string> _registeredCounters;
        /// <summary>
        /// IP strings of the nodes the cluster manager reports as joined; the join handler keeps
        /// entries unique.
        /// </summary>
        protected List<string> _connectedIPAddresses;
        protected IProvider _provider;
        private WebConnectionManager _clusterManager;
        private readonly ILogger _logger;

        public MonitorHandler(string cacheName, string[] cacheNodes, ILogger logger)
        {
            ErrorLogger.InitializeLogger(logger);
            providerFactory = new ProviderFactory();
            _logger = logger;
            _serverControllers = new Dictionary<string, IController>();
            _clientControllers = new Dictionary<string, IController>();
            _connectedIPAddresses = new List<string>();

            // Membership changes from the connection manager reach this class only through these
            // two callbacks.
            _clusterManager = new WebConnectionManager(cacheName, cacheNodes, (c, n) =>
            {
                OnNodeJoined(c, n);
            }, (c, n) =>
            {
                OnNodeLeft(c, n);
            });
        }
        ProviderFactory providerFactory;
        private void OnNodeJoined(string cluster, Node node)
        {
            // Skips the add when the address is already present, so a repeated join leaves the
            // list unchanged.
            if (!_connectedIPAddresses.Contains(node.Address.IpAddress.ToString()))
            {
                _connectedIPAddresses.Add(node.Address.IpAddress.ToString());
            }
        }

        private void OnNodeLeft(string cluster, Node node)
        {
            if (_connectedIPAddresses.Contains(node.Address.IpAddress.ToString()))
            {
                _connectedIPAddresses.Remove(node.Address.IpAddress.ToString());
            }
        }

        /// <summary>
        /// "server" selects the server dictionary and "client" the client dictionary. The result
        /// joins the entries of each controller in dictionary order.
        /// </summary>
        public List<GraphEntry> GetStats(string type)
        {
            Dictionary<string, IController> controllers = null;
            switch (type)
            {
                case "server":
                    controllers = _serverControllers;
                    break;
                case "client":
                    controllers = _clientControllers;
                    break;
            }

            var list = new List<GraphEntry>();
            List<IController> controllersList = controllers.Values.ToList();
            for (int i = 0; i < controllersList.Count; i++)
            {
                list.AddRange(controllersList[i].GetStats());
            }
            return list;
        }

        public void StartAPILogging()
        {
            // Finds the first API-logging controller among the server controllers. If
            // InitializeScreen has not yet created one, the null-conditional call does nothing.
            var apiLoggingController = _serverControllers.Values.OfType<Web.Controller.Server.APILoggingNCacheController>().FirstOrDefault();
            apiLoggingController?.StartLogging();
        }
        public void StopAPILogging()
        {
            var apiLoggingController = _serverControllers.Values.OfType<Web.Controller.Server.APILoggingNCacheController>().FirstOrDefault();
            apiLoggingController?.StopLogging();
        }

        public void Stop()
        {
            // Polling is only stopped when a connection exists.
            if (_clusterManager.IsConnected)
            {
                _clusterManager.Instance.PollingManager.Stop();
            }
        }

        public void RegisterEventSources(List<string> sources)
        {
            // Sources are only registered once a system-event controller has been created by
            // InitializeScreen.
            var systemEventController = _serverControllers.Values.OfType<Web.Controller.Server.SystemEventController>().FirstOrDefault();
            systemEventController?.RegisterSources(sources);
        }

        /// <summary>
        /// Returns true when the controller for the counter exists or was created. Any exception
        /// along the way, including a missing configuration or controller, is logged and turns into
        /// false.
        /// </summary>
        public bool InitializeScreen(string counterId)
        {
            try
            {
                // The cluster connection is opened the first time any screen is initialized.
                if (!_clusterManager.IsConnected)
                {
                    _clusterManager.Connect();
                }
                else
                {
                    var pollingManager = _clusterManager.Instance.PollingManager;
                }
                ItemConfig itemConfig = ViewItemProvider.GetItem(counterId, true);

                if (itemConfig == null)
                    throw new Exception("Screen Configuration not found [Counter = " + counterId + "]");

                if (itemConfig.Controller == null)
                    throw new Exception("Controller not defined [Counter = " + counterId + "]");

                Dictionary<string, IController> controllers = _serverControllers;


                // The match ignores case, so an item named "ClientProcessStats" is stored among
                // the client controllers.
                if (itemConfig.Name.ToLower().Contains("client"))
                {
                    controllers = _clientControllers;
                }

                // Only the first controller entry of the configuration is used.
                var controllerConfigItem = itemConfig.Controller[0];

                // The provider is created once and then reused for every later controller lookup.
                if (_provider == null)
                {
                    _provider = providerFactory.GetProvider(PROVIDER_NAME, true);
                }

                IController controller;

                bool isNew = false;
                // The lookup and add happen under one lock, so two calls for the same name end up
                // sharing a single controller.
                lock (controllers)
                {
                    if (!controllers.TryGetValue(controllerConfigItem.Name, out controller))
                    {
                        controller = _provider.GetController(controllerConfigItem.Name, true);

                        if (controller == null)
                            throw new Exception("Controller does not exist [Counter = " + counterId + "] ");

                        isNew = true;

                        controllers.Add(controllerConfigItem.Name, controller);
                    }
                }

                // Only a newly created controller is initialized, outside the lock, so an existing
                // one is never initialized again.
                if (isNew)
                    controller.InitializeWeb(_clusterManager.Instance);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
                return false;
            }

            return true;
        }
    }
}
