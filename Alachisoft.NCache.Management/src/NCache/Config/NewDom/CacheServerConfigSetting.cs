using System;
using System.Text.Json;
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

        /// <summary>The pages' name for <see cref="AutoStart"/>.</summary>
        public bool AutoStartCacheOnServiceStartup { get { return AutoStart; } set { AutoStart = value; } }

        [ConfigurationSection("logging")]
        public Log Log { get; set; } = new Log();

        [ConfigurationSection("cleanup")]
        public Cleanup Cleanup { get; set; } = new Cleanup();

        [ConfigurationSection("storage")]
        public Dom.Storage Storage { get; set; } = new Dom.Storage();

        [ConfigurationSection("cache-topology")]
        public CacheTopology CacheTopology { get; set; } = new CacheTopology();

        /// <summary>What the cache's clients are told; none when not set.</summary>
        [ConfigurationSection("client-settings")]
        public ClientSettings ClientSettings { get; set; }

        /// <summary>The caching modules the cache loads; none when not set.</summary>
        [ConfigurationSection("modules")]
        public Dom.Modules Modules { get; set; }

        /// <summary>The client cache settings; none when not set.</summary>
        [ConfigurationSection("client-cache")]
        public Dom.ClientCacheConfig ClientCache { get; set; }

        /// <summary>The persistence store of a persistent cache; none when not set.</summary>
        [ConfigurationSection("data-persistence")]
        public CacheDataPersistence DataPersistence { get; set; }

        /// <summary>The startup loader and refresher; none when not set.</summary>
        [ConfigurationSection("cache-loader")]
        public Dom.CacheLoader CacheLoader { get; set; }

        /// <summary>The read- and write-through providers; none when not set.</summary>
        [ConfigurationSection("backing-source")]
        public Dom.BackingSource BackingSource { get; set; }

        /// <summary>The default expirations; none when not set.</summary>
        [ConfigurationSection("expiration-policy")]
        public Dom.ExpirationPolicy ExpirationPolicy { get; set; }

        /// <summary>The bridge the cache sends its writes to; none when not set.</summary>
        [ConfigurationSection("cache-bridge")]
        public Dom.BridgeConfig Bridge { get; set; }

        /// <summary>Eviction, compression, a client cache's synchronization and settings, SQL notifications and counters; none when not set.</summary>
        [ConfigurationSection("eviction-policy")]
        public Dom.EvictionPolicy EvictionPolicy { get; set; }

        [ConfigurationSection("compression")]
        public Dom.Compression Compression { get; set; }

        [ConfigurationSection("synchronization")]
        public Dom.SynchronizationStrategy SynchronizationStrategy { get; set; }

        [ConfigurationSection("client-cache-settings")]
        public Dom.ClientCacheSettings ClientCacheSettings { get; set; }

        [ConfigurationSection("sql-dependency")]
        public Dom.SQLDependencyConfig SQLDependencyConfig { get; set; }

        [ConfigurationSection("perf-counters")]
        public Dom.PerfCounters PerfCounters { get; set; }

        [ConfigurationSection("encryption")]
        public Dom.EncryptionInfo Encryption { get; set; }

        /// <summary>How items are serialized, such as "Json"; the binary form when not set.</summary>
        [ConfigurationAttribute("serialization")]
        public string SerializationFormatter { get; set; }

        [ConfigurationSection("notifications")]
        public Notifications Notifications { get; set; }

        [ConfigurationSection("conflict-resolver")]
        public Dom.ConflictResolver ConflictResolver { get; set; }

        [ConfigurationSection("custom-dependency")]
        public Dom.CustomDependencyProvider CustomDependency { get; set; }

        /// <summary>The classes serialized in the compact form; none when not set.</summary>
        [ConfigurationSection("compact-serialization")]
        public Dom.CompactSerialization CompactSerialization { get; set; }

        [ConfigurationSection("security")]
        public Dom.Security Security { get; set; }

        /// <summary>A client cache's data format, "Object" or "Serialized".</summary>
        [ConfigurationAttribute("data-format")]
        public string ClientCacheFormat { get; set; }

        [ConfigurationSection("auto-load-balancing")]
        public Dom.AutoLoadBalancing AutoLoadBalancing { get; set; }

        /// <summary>The e-mail alerts; none when not set.</summary>
        [ConfigurationSection("alerts")]
        public Dom.AlertsNotifications AlertsNotifications { get; set; }

        /// <summary>The types shared between .NET and Java clients; none when not set.</summary>
        [ConfigurationSection("data-sharing")]
        public Dom.DataSharing DataSharing { get; set; }

        /// <summary>The query indexes and the Lucene index; none when not set.</summary>
        [ConfigurationSection("query-indexes")]
        public Dom.QueryIndex QueryIndices { get; set; }

        /// <summary><c>local-cache</c>, <c>client-cache</c> or <c>clustered-cache</c>, as the topology makes it.</summary>
        public string CacheType
        {
            get { return new Dom.CacheServerConfig { Topology = CacheTopology?.Topology }.CacheType; }
        }

        /// <summary>Gives each section a new cache needs and its settings leave unset its defaults.</summary>
        public void Initialize()
        {
            Log ??= new Log();
            Cleanup ??= new Cleanup();
            Storage ??= new Dom.Storage();
            CacheTopology ??= new CacheTopology();
            if (CacheTopology.CacheType == "clustered-cache")
                CacheTopology.ClusterSettings ??= new Dom.CacheClusterSettings();
            EvictionPolicy ??= new Dom.EvictionPolicy();
            ExpirationPolicy ??= new Dom.ExpirationPolicy();
            Compression ??= new Dom.Compression();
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
            WriteSection(writer, CacheTopology.ClusterSettings);
            writer.Write(ClientSettings?.Logging != null);
            if (ClientSettings?.Logging != null)
            {
                writer.Write(ClientSettings.Logging.EnableLogs);
                writer.Write(ClientSettings.Logging.LogLevel);
            }
            WriteSection(writer, Modules);
            writer.WriteObject(ClientCache);
            writer.WriteObject(DataPersistence);
            WriteSection(writer, CacheLoader);
            WriteSection(writer, BackingSource);
            WriteSection(writer, ExpirationPolicy);
            WriteSection(writer, Bridge);
            foreach (object section in new object[] { EvictionPolicy, Compression, SynchronizationStrategy, ClientCacheSettings, SQLDependencyConfig, PerfCounters, Encryption })
                WriteSection(writer, section);
            writer.Write(SerializationFormatter);
            foreach (object section in new object[] { Notifications, ConflictResolver, CustomDependency, Security, CompactSerialization, AlertsNotifications, DataSharing, QueryIndices })
                WriteSection(writer, section);
            WriteSection(writer, ClientSettings?.PerfCounters);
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
            CacheTopology = new CacheTopology { Topology = reader.ReadString(), ClusterSettings = ReadSection<Dom.CacheClusterSettings>(reader) };
            if (reader.ReadBoolean())
                ClientSettings = new ClientSettings { Logging = new ClientLogging { EnableLogs = reader.ReadBoolean(), LogLevel = reader.ReadString() } };
            Modules = ReadSection<Dom.Modules>(reader);
            ClientCache = (Dom.ClientCacheConfig)reader.ReadObject();
            DataPersistence = (CacheDataPersistence)reader.ReadObject();
            CacheLoader = ReadSection<Dom.CacheLoader>(reader);
            BackingSource = ReadSection<Dom.BackingSource>(reader);
            ExpirationPolicy = ReadSection<Dom.ExpirationPolicy>(reader);
            Bridge = ReadSection<Dom.BridgeConfig>(reader);
            EvictionPolicy = ReadSection<Dom.EvictionPolicy>(reader);
            Compression = ReadSection<Dom.Compression>(reader);
            SynchronizationStrategy = ReadSection<Dom.SynchronizationStrategy>(reader);
            ClientCacheSettings = ReadSection<Dom.ClientCacheSettings>(reader);
            SQLDependencyConfig = ReadSection<Dom.SQLDependencyConfig>(reader);
            PerfCounters = ReadSection<Dom.PerfCounters>(reader);
            Encryption = ReadSection<Dom.EncryptionInfo>(reader);
            SerializationFormatter = reader.ReadString();
            Notifications = ReadSection<Notifications>(reader);
            ConflictResolver = ReadSection<Dom.ConflictResolver>(reader);
            CustomDependency = ReadSection<Dom.CustomDependencyProvider>(reader);
            Security = ReadSection<Dom.Security>(reader);
            CompactSerialization = ReadSection<Dom.CompactSerialization>(reader);
            AlertsNotifications = ReadSection<Dom.AlertsNotifications>(reader);
            DataSharing = ReadSection<Dom.DataSharing>(reader);
            QueryIndices = ReadSection<Dom.QueryIndex>(reader);
            ClientPerfCounters perfCounters = ReadSection<ClientPerfCounters>(reader);
            if (perfCounters != null)
                (ClientSettings ??= new ClientSettings()).PerfCounters = perfCounters;
        }

        /// <summary>A section whose classes have no compact form of their own travels as its JSON text; null for none.</summary>
        private static void WriteSection(CompactWriter writer, object section)
        {
            writer.Write(section == null ? null : JsonSerializer.Serialize(section, section.GetType()));
        }

        private static T ReadSection<T>(CompactReader reader)
        {
            string json = reader.ReadString();
            return json == null ? default(T) : JsonSerializer.Deserialize<T>(json);
        }
    }

    /// <summary><c>&lt;client-settings&gt;</c>: settings the cache's clients take from it.</summary>
    [Serializable]
    public class ClientSettings
    {
        [ConfigurationSection("logging")]
        public ClientLogging Logging { get; set; }

        [ConfigurationSection("perf-counters")]
        public ClientPerfCounters PerfCounters { get; set; }

        /// <summary>Counters are on unless a <c>perf-counters</c> section turns them off.</summary>
        public bool PerfCountersEnabled
        {
            get { return PerfCounters == null || PerfCounters.Enabled; }
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>Whether the cache's clients publish their counters.</summary>
    [Serializable]
    public class ClientPerfCounters
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; } = true;
    }

    /// <summary>The logging of the cache's clients: on or off, at level "error" or "debug".</summary>
    [Serializable]
    public class ClientLogging
    {
        [ConfigurationAttribute("enable-logs")]
        public bool EnableLogs { get; set; }

        [ConfigurationAttribute("log-level")]
        public string LogLevel { get; set; } = "error";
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

        /// <summary>How the members reach each other; none for a cache kept by one member.</summary>
        [ConfigurationSection("cluster-settings")]
        public Dom.CacheClusterSettings ClusterSettings { get; set; }

        /// <summary><c>local-cache</c>, <c>client-cache</c> or <c>clustered-cache</c>, as the topology makes it.</summary>
        public string CacheType
        {
            get { return new Dom.CacheServerConfig { Topology = Topology }.CacheType; }
        }
    }
}
