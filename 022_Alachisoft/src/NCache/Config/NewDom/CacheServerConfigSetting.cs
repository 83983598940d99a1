using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Config.NewDom
{
    /// <summary>A cache's <c>&lt;cache-settings&gt;</c>.</summary>
    [Serializable]
    public class CacheServerConfigSetting : ICompactSerializable
    {
        [ConfigurationAttribute("inproc")]
        public bool InProc { get; set; }

        /// <summary>Whether the service starts the cache when it starts.</summary>
        [ConfigurationAttribute("auto-start")]
        public bool AutoStart { get; set; }

        [ConfigurationSection("logging")]
        public Log Log { get; set; } = new Log();

        [ConfigurationSection("cleanup")]
        public Cleanup Cleanup { get; set; } = new Cleanup();

        [ConfigurationSection("storage")]
        public Dom.Storage Storage { get; set; } = new Dom.Storage();

        [ConfigurationSection("cache-topology")]
        public CacheTopology CacheTopology { get; set; } = new CacheTopology();

        /// <summary><c>local-cache</c>, <c>client-cache</c> or <c>clustered-cache</c>, as the topology makes it.</summary>
        public string CacheType
        {
            get { return new Dom.CacheServerConfig { Topology = CacheTopology?.Topology }.CacheType; }
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(InProc);
            writer.Write(AutoStart);
            writer.Write(Log.Enabled);
            writer.Write(Log.TraceErrors);
            writer.Write(Log.TraceWarnings);
            writer.Write(Log.TraceNotices);
            writer.Write(Log.TraceDebug);
            writer.Write(Log.LogPath);
            writer.Write(Cleanup.Interval);
            writer.Write(Storage.Type);
            writer.Write(Storage.Size);
            writer.Write(CacheTopology.Topology);
        }

        public void Deserialize(CompactReader reader)
        {
            InProc = reader.ReadBoolean();
            AutoStart = reader.ReadBoolean();
            Log = new Log
            {
                Enabled = reader.ReadBoolean(),
                TraceErrors = reader.ReadBoolean(),
                TraceWarnings = reader.ReadBoolean(),
                TraceNotices = reader.ReadBoolean(),
                TraceDebug = reader.ReadBoolean(),
                LogPath = reader.ReadString()
            };
            Cleanup = new Cleanup { Interval = reader.ReadInt32() };
            Storage = new Dom.Storage { Type = reader.ReadString(), Size = reader.ReadInt64() };
            CacheTopology = new CacheTopology { Topology = reader.ReadString() };
        }
    }

    /// <summary><c>&lt;cleanup&gt;</c>: how often expired items are removed.</summary>
    [Serializable]
    public class Cleanup
    {
        /// <summary>Seconds between two runs.</summary>
        [ConfigurationAttribute("interval")]
        public int Interval { get; set; } = 15;
    }

    /// <summary><c>&lt;cache-topology&gt;</c>.</summary>
    [Serializable]
    public class CacheTopology
    {
        /// <summary>The topology, such as <c>local-cache</c>.</summary>
        [ConfigurationAttribute("topology")]
        public string Topology { get; set; } = "local-cache";
    }
}
