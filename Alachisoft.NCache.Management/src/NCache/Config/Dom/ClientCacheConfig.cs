/*
 * Maps a cache's client nodes and its client-cache settings from configuration attributes and
 * sections. ClientCacheConfig can be cloned and compact-serialized. Serialize writes every
 * configured property in a fixed order, and Deserialize reads them back in exactly that order.
 * Logging is sent behind a presence flag. SizeInMB derives a number from the Size string, which
 * carries its unit.
 */
using System;
using System.Linq;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A client node of a cache, by its address.</summary>
    [Serializable]
    public class ClientNode
    {
        [ConfigurationAttribute("ip")]
        public string Name { get; set; }

        /// <summary>
        /// Unlike Name, this carries no configuration attribute.
        /// </summary>
        public ClientNodeStatus Status { get; set; }
    }

    /// <summary><c>&lt;client-cache&gt;</c> of a cache's settings: the client cache its clients keep (name, size, kind, eviction) and the data types it holds in full.</summary>
    [Serializable]
    public class ClientCacheConfig : ICompactSerializable, ICloneable
    {
        [ConfigurationAttribute("name")]
        public string Name { get; set; }

        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        [ConfigurationAttribute("inproc")]
        public bool InProc { get; set; }

        /// <summary>With its unit, as "1024mb".</summary>
        [ConfigurationAttribute("size")]
        public string Size { get; set; }

        /// <summary>"regular" or "full-data".</summary>
        [ConfigurationAttribute("type")]
        public string Type { get; set; }

        /// <summary>"Object" or "Serialized".</summary>
        [ConfigurationAttribute("data-format")]
        public string DataFormat { get; set; }

        /// <summary>Seconds.</summary>
        [ConfigurationAttribute("clean-interval")]
        public int CleanupInterval { get; set; }

        /// <summary>"lru", or "none" for no eviction.</summary>
        [ConfigurationAttribute("eviction-policy")]
        public string EvictionPolicy { get; set; }

        /// <summary>Seconds between the client's polls of the cache for changes.</summary>
        [ConfigurationAttribute("polling-interval")]
        public int PollingInterval { get; set; }

        /// <summary><see cref="Size"/> in MB, without its unit.</summary>
        public long SizeInMB
        {
            // Takes the leading digits of Size and parses them; PadLeft turns an empty digit run
            // into "0". For example, "1024mb" gives "1024" and so 1024, while null, "mb" or "
            // 1024" gives 0. A run of more than 19 digits makes long.Parse throw
            // OverflowException.
            get { return long.Parse(new string((Size ?? "0").TakeWhile(char.IsDigit).ToArray()).PadLeft(1, '0')); }
        }

        [ConfigurationAttribute("default-priority")]
        public string DefaultPriority { get; set; }

        [ConfigurationAttribute("eviction-ratio", "%")]
        public decimal EvictionRatio { get; set; }

        [ConfigurationAttribute("compression-enabled")]
        public bool CompressionEnabled { get; set; }

        /// <summary>In KB.</summary>
        [ConfigurationAttribute("compression-threshold", "kb")]
        public long CompressionThreshold { get; set; }

        [ConfigurationSection("ref-datasets")]
        public RefDatasets RefDatasets { get; set; }

        /// <summary>The logging of the client cache, as the cache's client settings give it; none when not set.</summary>
        [ConfigurationSection("logging")]
        public NewDom.ClientLogging Logging { get; set; }

        public object Clone()
        {
            // MemberwiseClone copies field by field, so reference members such as RefDatasets stay
            // shared with the original.
            ClientCacheConfig clone = (ClientCacheConfig)MemberwiseClone();
            // Logging alone is rebuilt, with its EnableLogs and LogLevel copied, so a change to
            // the clone's logging does not reach the original.
            clone.Logging = Logging == null ? null : new NewDom.ClientLogging { EnableLogs = Logging.EnableLogs, LogLevel = Logging.LogLevel };
            return clone;
        }

        public void Serialize(CompactWriter writer)
        {
            // RefDatasets goes first and through WriteObject, so Deserialize must read it first
            // with ReadObject.
            writer.WriteObject(RefDatasets);
            writer.Write(Name);
            writer.Write(Enabled);
            writer.Write(InProc);
            writer.Write(Size);
            writer.Write(Type);
            writer.Write(DataFormat);
            writer.Write(CleanupInterval);
            writer.Write(EvictionPolicy);
            writer.Write(PollingInterval);
            writer.Write(DefaultPriority);
            // Written as a decimal, matching the ReadDecimal call in Deserialize.
            writer.Write(EvictionRatio);
            writer.Write(CompressionEnabled);
            writer.Write(CompressionThreshold);
            // The flag tells the reader whether the two logging fields follow. Without it, the
            // reader could not tell a missing Logging from its fields.
            writer.Write(Logging != null);
            if (Logging != null)
            {
                writer.Write(Logging.EnableLogs);
                writer.Write(Logging.LogLevel);
            }
        }

        public void Deserialize(CompactReader reader)
        {
            // Each read must match the type and place of the write in Serialize. For example,
            // CleanupInterval and PollingInterval are Int32, and CompressionThreshold is Int64.
            RefDatasets = (RefDatasets)reader.ReadObject();
            Name = reader.ReadString();
            Enabled = reader.ReadBoolean();
            InProc = reader.ReadBoolean();
            Size = reader.ReadString();
            Type = reader.ReadString();
            DataFormat = reader.ReadString();
            CleanupInterval = reader.ReadInt32();
            EvictionPolicy = reader.ReadString();
            PollingInterval = reader.ReadInt32();
            DefaultPriority = reader.ReadString();
            EvictionRatio = reader.ReadDecimal();
            CompressionEnabled = reader.ReadBoolean();
            CompressionThreshold = reader.ReadInt64();
            // When the flag is false, Logging is not assigned here and keeps whatever value the
            // instance already had.
            if (reader.ReadBoolean())
                Logging = new NewDom.ClientLogging { EnableLogs = reader.ReadBoolean(), LogLevel = reader.ReadString() };
        }
    }
}
