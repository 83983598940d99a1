using System;
using System.Collections.Generic;
using System.Xml;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// The caching modules a cache loads, the <c>modules</c> element of its <c>cache-settings</c>:
    /// <code>
    /// &lt;modules&gt;
    ///   &lt;module name="SimpleModule" enable="True"&gt;
    ///     &lt;parameter name="IndexPath" value="/tmp/ncache/index"/&gt;
    ///   &lt;/module&gt;
    /// &lt;/modules&gt;
    /// </code>
    /// Each name is registered in <c>config/modules.ncconf</c> with its assembly and class; the
    /// assembly lies in the install folder's <c>modules/&lt;name&gt;/</c>.
    /// </summary>
    [Serializable]
    public class Modules
    {
        [ConfigurationSection("module")]
        public Module[] ExternalModules { get; set; } = new Module[0];

        internal static Modules Load(XmlElement element)
        {
            List<Module> modules = new List<Module>();
            foreach (XmlElement node in element.GetElementsByTagName("module"))
            {
                modules.Add(new Module
                {
                    ModuleName = node.GetAttribute("name"),
                    Enable = CacheServerConfig.Flag(node, "enable", true),
                    Parameters = CacheServerConfig.Parameters(node)
                });
            }
            return new Modules { ExternalModules = modules.ToArray() };
        }
    }

    /// <summary>A module the cache loads by its registered name, with the parameters it is given.</summary>
    [Serializable]
    public class Module
    {
        [ConfigurationAttribute("name")]
        public string ModuleName { get; set; }

        [ConfigurationAttribute("enable")]
        public bool Enable { get; set; } = true;

        [ConfigurationSection("parameter")]
        public Parameter[] Parameters { get; set; }
    }
}
