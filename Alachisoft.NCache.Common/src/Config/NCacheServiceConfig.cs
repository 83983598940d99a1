/*
 * Maps a configuration root holding an appSettings list of add elements to an array. It also
 * carries a key/value dictionary that XML serialization skips, so that dictionary is filled only
 * in code. Compact serialization writes the count, each key and value, and then the dictionary,
 * and Deserialize reads the same fields in the same order.
 */
using Alachisoft.NCache.Common.Config;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Config
{
    [Serializable]
    [XmlRoot("configuration")]
    public class NCacheServiceConfig : ICompactSerializable
    {
        [XmlArray("appSettings")]
        [XmlArrayItem("add")]
        public AppSettingItem[] Settings { get; set; }

        [XmlIgnore]
        public Dictionary<string, string> AppSettings { get; set; }

        public void Serialize(CompactWriter writer)
        {
            // A count of -1 marks a null array, so Deserialize restores null rather than an empty
            // array: null writes -1 and reads back null, while an empty array writes 0 and reads
            // back as empty.
            writer.Write(Settings == null ? -1 : Settings.Length);
            foreach (AppSettingItem item in Settings ?? new AppSettingItem[0])
            {
                writer.WriteObject(item.Key);
                writer.WriteObject(item.Value);
            }
            writer.WriteObject(AppSettings);
        }

        public void Deserialize(CompactReader reader)
        {
            int count = reader.ReadInt32();
            Settings = count < 0 ? null : new AppSettingItem[count];
            for (int i = 0; i < count; i++)
                Settings[i] = new AppSettingItem { Key = (string)reader.ReadObject(), Value = (string)reader.ReadObject() };
            AppSettings = (Dictionary<string, string>)reader.ReadObject();
        }
    }
}
