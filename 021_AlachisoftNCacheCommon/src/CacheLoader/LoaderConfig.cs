using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.CacheLoader
{
    /// <summary>
    /// Settings of a cache startup loader and refresher: the provider class, its parameters,
    /// retries, refresh interval and the dataset tags it loads.
    /// </summary>
    [Serializable]
    public class LoaderConfig
    {
        public int Retries { get; set; }
        public int RetryInterval { get; set; }
        public int RefreshInterval { get; set; }
        public bool RefreshOnEvent { get; set; }
        public bool Enabled { get; set; }
        public string Assembly { get; set; }
        public string ClassName { get; set; }
        public string FullName { get; set; }
        public bool ToLoad { get; set; }
        public string Tag { get; set; }
        public IDictionary<string, object> TagList { get; set; }
        public bool EnableTags { get; set; }
        public IDictionary<string, string> StartupParams { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public object UserContext { get; set; }
    }
}
