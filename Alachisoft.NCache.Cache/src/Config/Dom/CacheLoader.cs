using System;
using System.Collections.Generic;
using System.Xml;
using Alachisoft.NCache.Caching.CacheLoader;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.CacheLoader;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// A cache's startup loader and refresher, the <c>cache-loader</c> element of its
    /// <c>cache-settings</c>:
    /// <code>
    /// &lt;cache-loader enabled="True" retries="0" retry-interval="0" refresh-on-event="False" refresh-interval="0"&gt;
    ///   &lt;provider assembly-name="ProductLoader" class-name="ProductLoader" full-name="ProductLoader.dll"/&gt;
    ///   &lt;parameter name="source" value="..."/&gt;
    ///   &lt;dataset name="products" load-at-startup="True" schedule-option="EveryMinutes" schedule="0:0:0:5"/&gt;
    /// &lt;/cache-loader&gt;
    /// </code>
    /// The loader's dll lies under the install folder's <c>deploy/&lt;cache&gt;/</c>. A schedule is
    /// "day:week:hour:minute"; retry-interval is in seconds, refresh-interval in minutes.
    /// </summary>
    [Serializable]
    public class CacheLoader
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; } = true;

        [ConfigurationAttribute("retries")]
        public int Retries { get; set; }

        [ConfigurationAttribute("retry-interval")]
        public int RetryInterval { get; set; }

        /// <summary>Minutes between two polls of the loader for the datasets to refresh.</summary>
        [ConfigurationAttribute("refresh-interval")]
        public int RefresherInterval { get; set; }

        [ConfigurationAttribute("refresh-on-event")]
        public bool RefreshOnEvent { get; set; }

        [ConfigurationSection("provider")]
        public ProviderAssembly Provider { get; set; } = new ProviderAssembly();

        [ConfigurationSection("parameter")]
        public Parameter[] Parameters { get; set; } = new Parameter[0];

        [ConfigurationSection("dataset")]
        public LoaderTag[] Datasets { get; set; } = new LoaderTag[0];

        /// <summary>The datasets each node loads; none when not set.</summary>
        [ConfigurationSection("distribution-hints")]
        public TagList Tags { get; set; }

        internal static CacheLoader Load(XmlElement element)
        {
            CacheLoader loader = new CacheLoader
            {
                Enabled = CacheServerConfig.Flag(element, "enabled", true),
                Retries = CacheServerConfig.Number(element, "retries", 0),
                RetryInterval = CacheServerConfig.Number(element, "retry-interval", 0),
                RefresherInterval = CacheServerConfig.Number(element, "refresh-interval", 0),
                RefreshOnEvent = CacheServerConfig.Flag(element, "refresh-on-event", false)
            };
            XmlElement provider = element["provider"];
            if (provider != null)
            {
                loader.Provider.AssemblyName = provider.GetAttribute("assembly-name");
                loader.Provider.ClassName = provider.GetAttribute("class-name");
                loader.Provider.FullProviderName = provider.GetAttribute("full-name");
            }

            loader.Parameters = CacheServerConfig.Parameters(element);

            List<LoaderTag> datasets = new List<LoaderTag>();
            foreach (XmlElement dataset in element.GetElementsByTagName("dataset"))
            {
                datasets.Add(new LoaderTag
                {
                    Name = dataset.GetAttribute("name"),
                    LoadAtStartup = CacheServerConfig.Flag(dataset, "load-at-startup", true),
                    ScheduleUnit = dataset.GetAttribute("schedule-option"),
                    ScheduleExpression = dataset.GetAttribute("schedule")
                });
            }
            loader.Datasets = datasets.ToArray();
            return loader;
        }

        /// <summary>The settings the startup loaders take.</summary>
        public LoaderConfig GetLoaderConfig()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (Parameter parameter in Parameters)
                parameters[parameter.Name] = parameter.ParamValue;

            return new LoaderConfig
            {
                Enabled = Enabled,
                Retries = Retries,
                RetryInterval = RetryInterval,
                RefreshInterval = RefresherInterval,
                RefreshOnEvent = RefreshOnEvent,
                Assembly = Provider.AssemblyName,
                ClassName = Provider.ClassName,
                FullName = Provider.FullProviderName,
                StartupParams = parameters
            };
        }

        /// <summary>One job per dataset: its startup load and its refresh schedule.</summary>
        public IList<LoaderRefresherDatasetJob> GetDatasetJobs()
        {
            List<LoaderRefresherDatasetJob> jobs = new List<LoaderRefresherDatasetJob>();
            foreach (LoaderTag dataset in Datasets)
            {
                jobs.Add(new LoaderRefresherDatasetJob
                {
                    Name = dataset.Name,
                    LoadAtStartUp = dataset.LoadAtStartup,
                    ScheduleExpression = dataset.ScheduleExpression,
                    ScheduleOption = string.IsNullOrEmpty(dataset.ScheduleUnit)
                        ? DatasetScheduleOption.NONE
                        : (DatasetScheduleOption)System.Enum.Parse(typeof(DatasetScheduleOption), dataset.ScheduleUnit, true),
                    Preference = RefreshPreference.RefreshNow
                });
            }
            return jobs;
        }
    }

    /// <summary>The user's loader class and the dll that holds it.</summary>
    [Serializable]
    public class ProviderAssembly
    {
        [ConfigurationAttribute("assembly-name")]
        public string AssemblyName { get; set; }

        [ConfigurationAttribute("class-name")]
        public string ClassName { get; set; }

        [ConfigurationAttribute("full-name")]
        public string FullProviderName { get; set; }
    }

    /// <summary>A parameter the user's loader gets at its start.</summary>
    [Serializable]
    public class Parameter
    {
        [ConfigurationAttribute("name")]
        public string Name { get; set; }

        [ConfigurationAttribute("value")]
        public string ParamValue { get; set; }
    }

    /// <summary>The loader's datasets as they are handed out to the nodes.</summary>
    [Serializable]
    public class TagList
    {
        [ConfigurationSection("dataset")]
        public LoaderTag[] DistributionHints { get; set; }
    }

    /// <summary>A dataset of the loader: loaded at start or not, and when it is refreshed.</summary>
    [Serializable]
    public class LoaderTag
    {
        [ConfigurationAttribute("name")]
        public string Name { get; set; }

        [ConfigurationAttribute("load-at-startup")]
        public bool LoadAtStartup { get; set; } = true;

        /// <summary>A <see cref="DatasetScheduleOption"/> name; empty for a dataset never refreshed on schedule.</summary>
        [ConfigurationAttribute("schedule-option")]
        public string ScheduleUnit { get; set; }

        [ConfigurationAttribute("schedule")]
        public string ScheduleExpression { get; set; }
    }
}
