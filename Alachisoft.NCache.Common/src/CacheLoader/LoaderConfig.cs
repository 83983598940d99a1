/*
 * Holds the settings of a cache loader as plain properties and moves them through compact
 * serialization. Serialize writes all sixteen properties in one fixed order, and Deserialize reads
 * them back in that same order. A property added later has to go at the same place in both
 * methods. The tag list, the startup parameters and the user context are written as objects; every
 * other property is written as a typed value.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.CacheLoader
{
    /// <summary>
    /// Settings of a cache startup loader and refresher: the provider class, its parameters,
    /// retries, refresh interval and the dataset tags it loads.
    /// </summary>
    [Serializable]
    public class LoaderConfig : ICloneable, ICompactSerializable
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

        /// <summary>A copy that shares the parameters and tag list of this one.</summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>Goes to the loader service with each call that starts a loader.</summary>
        public void Serialize(CompactWriter writer)
        {
            writer.Write(Retries);
            writer.Write(RetryInterval);
            writer.Write(RefreshInterval);
            writer.Write(RefreshOnEvent);
            writer.Write(Enabled);
            writer.Write(Assembly);
            writer.Write(ClassName);
            writer.Write(FullName);
            writer.Write(ToLoad);
            writer.Write(Tag);
            // The two dictionaries are written with WriteObject rather than a typed Write. They
            // come back through ReadObject and a cast to their declared interface.
            writer.WriteObject(TagList);
            writer.Write(EnableTags);
            writer.WriteObject(StartupParams);
            writer.Write(UserName);
            writer.Write(Password);
            writer.WriteObject(UserContext);
        }

        /// <summary>
        /// Each read must match the write at the same position: three Int32 values, two booleans,
        /// three strings, a boolean and then a string. If one step is skipped or reordered, every
        /// later value is read from the wrong bytes.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            Retries = reader.ReadInt32();
            RetryInterval = reader.ReadInt32();
            RefreshInterval = reader.ReadInt32();
            RefreshOnEvent = reader.ReadBoolean();
            Enabled = reader.ReadBoolean();
            Assembly = reader.ReadString();
            ClassName = reader.ReadString();
            FullName = reader.ReadString();
            ToLoad = reader.ReadBoolean();
            Tag = reader.ReadString();
            // This cast throws if another kind of object sits at this position in the stream. That
            // is the usual result when the write order and the read order drift apart.
            TagList = (IDictionary<string, object>)reader.ReadObject();
            EnableTags = reader.ReadBoolean();
            StartupParams = (IDictionary<string, string>)reader.ReadObject();
            UserName = reader.ReadString();
            Password = reader.ReadString();
            // The user context is read last because Serialize writes it last.
            UserContext = reader.ReadObject();
        }
    }
}
