using System;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCMonitor.Components.DOM.View
{
    /// <summary>
    /// The monitor's items (graphs and lists) by name, as <c>config/ncmonitor-items.xml</c> beside
    /// the program configures them; read on first use.
    /// </summary>
    public static class ViewItemProvider
    {
        public const string ConfigFileName = "ncmonitor-items.xml";

        private static Dictionary<string, ItemConfig> s_items;

        public static IEnumerable<ItemConfig> Items
        {
            get { return Load().Values; }
        }

        /// <summary>The named item, a copy of it when <paramref name="clone"/> is set; null when none is configured.</summary>
        public static ItemConfig GetItem(string name, bool clone)
        {
            ItemConfig item;
            if (!Load().TryGetValue(name, out item))
                return null;
            return clone ? (ItemConfig)item.Clone() : item;
        }

        private static Dictionary<string, ItemConfig> Load()
        {
            lock (typeof(ViewItemProvider))
            {
                if (s_items == null)
                {
                    ConfigurationBuilder builder = new ConfigurationBuilder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", ConfigFileName));
                    builder.RegisterRootConfigurationObject(typeof(ViewConfig));
                    builder.ReadConfiguration();
                    var items = new Dictionary<string, ItemConfig>(StringComparer.OrdinalIgnoreCase);
                    foreach (object root in builder.Configuration ?? new object[0])
                        foreach (ItemConfig item in ((ViewConfig)root).Items ?? new ItemConfig[0])
                            items[item.Name] = item;
                    s_items = items;
                }
                return s_items;
            }
        }
    }
}
