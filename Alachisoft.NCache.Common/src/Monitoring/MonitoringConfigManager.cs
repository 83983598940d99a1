using System;
using System.IO;
using System.Xml.Linq;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Reads the monitoring settings, config/monitoring.ncconf under the install folder:
    /// <code>
    /// &lt;monitoring&gt;
    ///   &lt;category name="NCache Client" publish="true"&gt;
    ///     &lt;counter name="Fetches/sec" publish="true"/&gt;
    ///   &lt;/category&gt;
    /// &lt;/monitoring&gt;
    /// </code>
    /// </summary>
    public class MonitoringConfigManager
    {
        private static string ConfigFilePath => Path.Combine(AppUtil.InstallDir, "config", "monitoring.ncconf");

        /// <summary>The named category (name compared ignoring case); null when the settings have none, or there are no settings.</summary>
        public Category GetCategory(string name)
        {
            if (!File.Exists(ConfigFilePath))
                return null;

            foreach (XElement element in XDocument.Load(ConfigFilePath).Root.Elements("category"))
            {
                if (!string.Equals((string)element.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))
                    continue;

                Category category = new Category { Name = (string)element.Attribute("name"), Publish = (bool?)element.Attribute("publish") ?? true };
                foreach (XElement counter in element.Elements("counter"))
                    category.Counters.Add(new Counter { Name = (string)counter.Attribute("name"), Publish = (bool?)counter.Attribute("publish") ?? true });
                return category;
            }
            return null;
        }
    }
}
