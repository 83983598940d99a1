using System;
using System.Collections.Generic;
using System.Xml;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// A cache's backing source, the <c>backing-source</c> element of its <c>cache-settings</c>:
    /// <code>
    /// &lt;backing-source&gt;
    ///   &lt;read-thru enabled="True"&gt;
    ///     &lt;provider provider-name="products" assembly-name="ProductSource" class-name="ProductSource.ReadThru" full-name="ProductSource.dll" default-provider="True"&gt;
    ///       &lt;parameter name="connection" value="..."/&gt;
    ///     &lt;/provider&gt;
    ///   &lt;/read-thru&gt;
    /// &lt;/backing-source&gt;
    /// </code>
    /// A .NET provider's dll lies under the install folder's <c>deploy/&lt;cache&gt;/</c>; a provider
    /// whose full name is a <c>.jar</c> is a Java class, found on the Java VM's class path.
    /// </summary>
    [Serializable]
    public class BackingSource
    {
        [ConfigurationSection("read-thru")]
        public Readthru Readthru { get; set; }

        /// <summary>The write-through providers; null when the cache writes to no data source.</summary>
        [ConfigurationSection("write-thru")]
        public Writethru Writethru { get; set; }

        internal static BackingSource Load(XmlElement element)
        {
            BackingSource source = new BackingSource();
            XmlElement readThru = element["read-thru"];
            if (readThru != null)
                source.Readthru = new Readthru { Enabled = CacheServerConfig.Flag(readThru, "enabled", true), Providers = Providers(readThru) };
            XmlElement writeThru = element["write-thru"];
            if (writeThru != null)
                source.Writethru = new Writethru { Enabled = CacheServerConfig.Flag(writeThru, "enabled", true), Providers = Providers(writeThru) };
            return source;
        }

        internal static Provider[] Providers(XmlElement element)
        {
            List<Provider> providers = new List<Provider>();
            foreach (XmlElement node in element.GetElementsByTagName("provider"))
            {
                providers.Add(new Provider
                {
                    ProviderName = node.GetAttribute("provider-name"),
                    AssemblyName = node.GetAttribute("assembly-name"),
                    ClassName = node.GetAttribute("class-name"),
                    FullProviderName = node.GetAttribute("full-name"),
                    IsDefaultProvider = CacheServerConfig.Flag(node, "default-provider", false),
                    Parameters = CacheServerConfig.Parameters(node)
                });
            }
            return providers.ToArray();
        }
    }

    /// <summary>The read-through providers of a cache.</summary>
    [Serializable]
    public class Readthru
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; } = true;

        [ConfigurationSection("provider")]
        public Provider[] Providers { get; set; } = new Provider[0];
    }

    /// <summary>A backing-source provider: its name, the user's class and the file that holds it.</summary>
    [Serializable]
    public class Provider
    {
        [ConfigurationAttribute("provider-name")]
        public string ProviderName { get; set; }

        [ConfigurationAttribute("assembly-name")]
        public string AssemblyName { get; set; }

        [ConfigurationAttribute("class-name")]
        public string ClassName { get; set; }

        [ConfigurationAttribute("full-name")]
        public string FullProviderName { get; set; }

        [ConfigurationAttribute("default-provider")]
        public bool IsDefaultProvider { get; set; }

        [ConfigurationSection("parameter")]
        public Parameter[] Parameters { get; set; } = new Parameter[0];

        public object Clone()
        {
            Provider provider = (Provider)MemberwiseClone();
            provider.Parameters = (Parameter[])Parameters?.Clone();
            return provider;
        }
    }
}
