/*
 * Holds one key/value pair that XML serialization maps to an add element with key and value
 * attributes.
 */
using System;
using System.Xml.Serialization;

namespace Alachisoft.NCache.Common.Config
{
    [Serializable]
    [XmlType("add")]
    public class AppSettingItem
    {
        #region Properties
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
        #endregion
    }
}
