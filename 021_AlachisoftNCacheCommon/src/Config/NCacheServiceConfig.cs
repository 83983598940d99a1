using Alachisoft.NCache.Common.Config;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Alachisoft.NCache.Common.Config
{
    [Serializable]
    [XmlRoot("configuration")]
    public class NCacheServiceConfig
    {
        [XmlArray("appSettings")]
        [XmlArrayItem("add")]
        public AppSettingItem[] Settings { get; set; }

        [XmlIgnore]
        public Dictionary<string, string> AppSettings { get; set; }
    }
}
