/*
 * Initialize copies the controller entries of a ControllerConfig into a case-insensitive name
 * table, and GetController builds controllers from that table by reflection when asked. Until
 * Initialize has run with a usable config, GetController returns null for every name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using Alachisoft.NCMonitor.Components.DOM;
using Alachisoft.NCMonitor.Components.DOM.Controller;

namespace Alachisoft.NCMonitor.Components.Provider
{
    /// <summary>
    /// Makes the controllers its init-args list (ncache-provider-config), each from its assembly
    /// and class, initialized with its arguments. Widgets share one controller of a name; a direct
    /// request gets a controller of its own.
    /// </summary>
    public class NCacheProvider : IProvider
    {
        private readonly Dictionary<string, ControllerItemConfig> _configs = new Dictionary<string, ControllerItemConfig>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IController> _controllers = new Dictionary<string, IController>(StringComparer.OrdinalIgnoreCase);

        public void Initialize(IConfig config)
        {
            ControllerConfig controllerConfig = config as ControllerConfig;
            // Any other config type, or a null list anywhere along the chain, leaves the table
            // empty rather than throwing.
            if (controllerConfig?.ControllersList?.ControllerItems == null)
                return;
            // A later entry with the same name, in any letter case, replaces the earlier one.
            foreach (ControllerItemConfig item in controllerConfig.ControllersList.ControllerItems)
                _configs[item.Name] = item;
        }

        public IController GetController(string name, bool getDirect = false)
        {
            lock (_controllers)
            {
                IController controller;
                if (!getDirect && _controllers.TryGetValue(name, out controller))
                    return controller;

                ControllerItemConfig config;
                if (!_configs.TryGetValue(name, out config))
                    return null;

                // Building under the lock keeps two threads from making two shared controllers for
                // one name; if loading or construction throws, nothing is cached and the next call
                // tries again.
                controller = (IController)Activator.CreateInstance(Assembly.Load(config.AssemblyName).GetType(config.ClassName, true));
                if (controller is INCacheController ncacheController)
                    ncacheController.Initialize(config.RunTimeArguments);
                else
                    controller.Initialize();
                // Direct controllers are not kept, so each direct call builds a fresh one.
                if (!getDirect)
                    _controllers[name] = controller;
                return controller;
            }
        }
    }
}
