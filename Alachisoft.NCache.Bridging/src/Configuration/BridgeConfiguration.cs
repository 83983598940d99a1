/*
 * Holds the bridge's configuration tree: a root object with bridge nodes, port, timeout and
 * topology, plus nested log, perf-counter, queue, queue-eviction and per-target-cache sections.
 * The Configuration attributes map properties to attributes and child sections of a bridge-config
 * element. Each class also implements Clone to make a separate copy and compact
 * Serialize/Deserialize for transport. Serialize and Deserialize in each class write and read
 * fields in one fixed order, so any field added to one must be added at the same position in the
 * other. Target caches are kept in a list inside the root, and each target keeps its servers in a
 * dictionary keyed by priority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Serialization;


namespace Alachisoft.NCache.Bridging.Configuration
{
    /// <summary>
    /// Root of the bridge configuration; the field initializers below are the values that remain
    /// when neither configuration nor Deserialize sets them.
    /// </summary>
    [Serializable]
    [ConfigurationRoot("bridge-config")]
    public class BridgeConfiguration: ICloneable,ICompactSerializable
    {
        private string _id;
        private string _brigeNodes;
        private int _numOfBrigeNodes;
        private string _bridgeActive;
        private int _bridgePort;
        /// <summary>
        /// Defaults to 60 and keeps that value unless the opt-timeout attribute or Deserialize
        /// replaces it.
        /// </summary>
        private int _operationTimeout = 60;
        private string _srcCacheID = string.Empty;

        /// <summary>
        /// The three sub-sections start as default instances, so their getters return non-null
        /// until a setter or Deserialize replaces them; Deserialize sets them to null if the stream
        /// holds no object of the matching type.
        /// </summary>
        private BridgeLogConfiguration _bridgeLogConfig = new BridgeLogConfiguration();
        private QueueConfiguration _queueConfig = new QueueConfiguration();
        private PerfCounterConfiguration _perfCounterConfig = new PerfCounterConfiguration();

        /// <summary>
        /// Assigned only by Deserialize and read only by Serialize; the public TargetCacheConfig
        /// property works on the list below instead.
        /// </summary>
        private TargetCacheCofiguration[] _targetCacheConfig;
        /// <summary>
        /// Backing store for both TargetCacheConfig and TargetCacheConfigList; it stays null until
        /// one of their setters or Deserialize creates it.
        /// </summary>
        private List<TargetCacheCofiguration> _lstTargetCacheConfiguration;
        /// <summary>
        /// Defaults to active-active; no configuration attribute maps it, but Clone and
        /// serialization carry it.
        /// </summary>
        private string _topology="active-active";
        /// <summary>
        /// Size in megabytes, as the MB unit on the attribute shows; defaults to 10.
        /// </summary>
        private int _replicatorVirtualQueueSize = 10;//MB
        /// <summary>
        /// Serialized as the string "1" for JVCACHE and "0" for any other value.
        /// </summary>
        private RtContextValue _runtimeContextValue;
        private double _version;
        private double _depversion;
        string _configId;
        bool _autoStartBridge;

        [ConfigurationAttribute("config-id")]
        public string ConfigID
        {
            get { return _configId; }
            set { _configId = value; }
        }

        [ConfigurationAttribute("auto-start")]
        public bool AutoStartBridge
        {
            get { return _autoStartBridge ; }
            set { _autoStartBridge = value; }
        }

        [ConfigurationAttribute("deployment-version")]
        public double DeploymentVersion
        {
            get { return _depversion; }
            set { _depversion = value; }
        }

        [ConfigurationAttribute("config-version")]
        public double ConfigVersion
        {
            get { return _version; }
            set { _version = value; }
        }


        [ConfigurationAttribute("id")]
        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }
        
        [ConfigurationAttribute("bridge-nodes")]
        public string BridgeNodes
        {
            get { return _brigeNodes; }
            set { _brigeNodes = value; }
        }

        /// <summary>
        /// Splits the comma-separated node string without trimming, so "a, b" yields "a" and " b";
        /// a null or empty string gives an empty list rather than null.
        /// </summary>
        public ArrayList GetBridgeNodeList()
        {
            if (string.IsNullOrEmpty(_brigeNodes)) return new ArrayList();
            return new ArrayList(_brigeNodes.Split(','));
        }
        
        [ConfigurationAttribute("num-bridge-nodes")]
        public int NumberOfBridgeNodes
        {
            // When BridgeNodes is non-empty, the count is recomputed from it and stored,
            // overriding any value set earlier; for "n1,n2,n3" it returns 3. A set value survives
            // only while there is no node string.
            get
            {
                if (!string.IsNullOrEmpty(_brigeNodes))
                {
                    var bridgeNodes = _brigeNodes.Split(',');
                    _numOfBrigeNodes = bridgeNodes.Length;
                }
                return _numOfBrigeNodes;
            }
            set { _numOfBrigeNodes = value; }
        }

        
        [ConfigurationAttribute("bridge-active")]
        public string BridgeActive
        {
            get { return _bridgeActive; }
            set { _bridgeActive = value; }
        }

        
        [ConfigurationAttribute("bridge-port")]
        public int BridgePort
        {
            get { return _bridgePort; }
            set { _bridgePort = value; }
        }

        
        [ConfigurationAttribute("opt-timeout")]
        public int OperationTimeout
        {
            get { return _operationTimeout; }
            set { _operationTimeout = value; }
        }

        
        [ConfigurationAttribute("src-cache")]
        public string SourceCacheId
        {
            get { return _srcCacheID; }
            set { _srcCacheID = value; }
        }

        
        [ConfigurationSection("log")]
        public BridgeLogConfiguration BridgeLogConfig
        {
            get { return _bridgeLogConfig; }
            set { _bridgeLogConfig = value; }
        }

        
        [ConfigurationSection("queue")]
        public QueueConfiguration QueueConfig
        {
            get { return _queueConfig; }
            set { _queueConfig = value; }
        }

        
        [ConfigurationSection("perf-counter")]
        public PerfCounterConfiguration PerfCounterConfig
        {
            get { return _perfCounterConfig; }
            set { _perfCounterConfig = value; }
        }

        /// <summary>
        /// The getter builds a new array from the list on each call, so edits to the returned array
        /// don't reach this object; it returns null until a list exists. The setter keeps the same
        /// list instance, clears it and copies the given elements in, so passing null leaves an
        /// empty list.
        /// </summary>
        [ConfigurationSection("cache")]
        public TargetCacheCofiguration[] TargetCacheConfig
        {
            get { return _lstTargetCacheConfiguration != null ? _lstTargetCacheConfiguration.ToArray() : null; }
            set
            {
                if (_lstTargetCacheConfiguration == null)
                    _lstTargetCacheConfiguration = new List<TargetCacheCofiguration>();
                _lstTargetCacheConfiguration.Clear();
                if (value != null)
                    _lstTargetCacheConfiguration.AddRange(value);
            }
        }

        public RtContextValue RuntimeContext
        {
            get { return _runtimeContextValue; }
            set { _runtimeContextValue = value; }
        }

        /// <summary>
        /// Unlike TargetCacheConfig, this exposes the list itself, so callers who change it change
        /// the stored configuration. Both setter branches end by storing the given reference, which
        /// may be null.
        /// </summary>
        public List<TargetCacheCofiguration> TargetCacheConfigList
        {
            get { return _lstTargetCacheConfiguration; }
            set
            {
                if (_lstTargetCacheConfiguration != null)
                {
                    _lstTargetCacheConfiguration = value;
                }
                else
                {
                    _lstTargetCacheConfiguration = new List<TargetCacheCofiguration>();
                    _lstTargetCacheConfiguration = value;
                }
            }
        }
        /// <summary>
        /// No configuration attribute maps this; it is set in code, copied by Clone and carried
        /// through serialization.
        /// </summary>
        public string Topology
        {
            get { return _topology; }
            set { _topology = value; }
        }

       
        [ConfigurationAttribute("replicator-virtual-queue-size","MB")]
        public int ReplicatorVirtualQueueSize 
        {
            get { return _replicatorVirtualQueueSize; } 
            set { _replicatorVirtualQueueSize = value; } 
        }

        /// <summary>
        /// Copies scalar values and deep-copies the log, perf-counter and queue sections through
        /// their own Clone. Target caches are copied through a shallow array clone, so the new
        /// object gets its own list but shares the same TargetCacheCofiguration instances.
        /// RuntimeContext is copied as is.
        /// </summary>
        public object Clone()
        {
            BridgeConfiguration dst = new BridgeConfiguration();
            dst.ID = this.ID;
            dst.ConfigID = this.ConfigID;
            dst.ConfigVersion = this.ConfigVersion;
            dst.DeploymentVersion = this.DeploymentVersion;
            dst.Topology = this.Topology;
            dst.ReplicatorVirtualQueueSize = this.ReplicatorVirtualQueueSize;
            dst.BridgeNodes = this.BridgeNodes;
            
            // Reading NumberOfBridgeNodes here recomputes the count from the node string when that
            // string is non-empty, so the clone gets the derived value.
            dst.NumberOfBridgeNodes = this.NumberOfBridgeNodes;
            dst.BridgeActive = this.BridgeActive;

            dst.BridgePort = this.BridgePort;
            dst.OperationTimeout = this.OperationTimeout;
            dst.SourceCacheId = this.SourceCacheId;
            if (this.BridgeLogConfig != null)
                dst.BridgeLogConfig = this.BridgeLogConfig.Clone() as BridgeLogConfiguration;
            if (this.PerfCounterConfig != null)
                dst.PerfCounterConfig = this.PerfCounterConfig.Clone() as PerfCounterConfiguration;
            if (this.QueueConfig != null)
                dst.QueueConfig = this.QueueConfig.Clone() as QueueConfiguration;
            dst.TargetCacheConfig = this.TargetCacheConfig != null ? this.TargetCacheConfig.Clone() as TargetCacheCofiguration[] : null ;
            dst.RuntimeContext = this.RuntimeContext;
            dst.AutoStartBridge = AutoStartBridge;
            return dst;
        }

        /// <summary>
        /// Reads values in exactly the order Serialize writes them; any mismatch shifts every later
        /// read. The two versions are unboxed to double, so a stream holding anything else at those
        /// positions throws.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            _id = reader.ReadObject() as string;
            _configId = reader.ReadObject() as string;
            _version = (double)reader.ReadObject();
            _depversion = (double)reader.ReadObject();
            BridgeNodes = reader.ReadObject() as string;
            // Goes through the setter, but the getter still recomputes the count from BridgeNodes
            // whenever that string is non-empty.
            NumberOfBridgeNodes = reader.ReadInt32();
            BridgeActive = reader.ReadObject() as string;
            BridgePort = reader.ReadInt32();
            OperationTimeout = reader.ReadInt32();
            SourceCacheId = reader.ReadObject() as string;
            _bridgeLogConfig = reader.ReadObject() as BridgeLogConfiguration;
            _queueConfig = reader.ReadObject() as QueueConfiguration;
            _perfCounterConfig = reader.ReadObject() as PerfCounterConfiguration;
            _targetCacheConfig = reader.ReadObject() as TargetCacheCofiguration[];
            _topology = reader.ReadObject() as string;
            _replicatorVirtualQueueSize = reader.ReadInt32();
            // Serialize writes the count even when no list exists (as 0), so after a round trip a
            // null list comes back as an empty list. A negative count leaves the list unchanged
            // and the loop runs zero times.
            int targetConfiguationcount = reader.ReadInt32();
            if (targetConfiguationcount >= 0)
                _lstTargetCacheConfiguration = new List<TargetCacheCofiguration>();
            for (var i = 0; i < targetConfiguationcount; i++)
                _lstTargetCacheConfiguration.Add(reader.ReadObject() as TargetCacheCofiguration);
            // Any string other than "1", including null, maps to NCACHE.
            _runtimeContextValue = (reader.ReadObject() as string) == "1" ? RtContextValue.JVCACHE : RtContextValue.NCACHE;
            _autoStartBridge = reader.ReadBoolean();
        }

        /// <summary>
        /// The node count is written from the field, not the property, so it holds whatever was
        /// last set or last computed by the getter.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_id);
            writer.WriteObject(_configId);
            writer.WriteObject(_version);
            writer.WriteObject(_depversion);
            writer.WriteObject(BridgeNodes);
            writer.Write(_numOfBrigeNodes);
            writer.WriteObject(BridgeActive);
            writer.Write(BridgePort);
            writer.Write(OperationTimeout);
            writer.WriteObject(SourceCacheId);
            writer.WriteObject(_bridgeLogConfig);
            writer.WriteObject(_queueConfig);
            writer.WriteObject(_perfCounterConfig);
            writer.WriteObject(_targetCacheConfig);
            writer.WriteObject(_topology);
            writer.Write(_replicatorVirtualQueueSize);
            // A null list is written as count 0 with no elements, which Deserialize reads back as
            // an empty list.
            int targetConfigurationCount = _lstTargetCacheConfiguration != null ? _lstTargetCacheConfiguration.Count : 0;
            writer.Write(targetConfigurationCount);
            for (var i = 0; i < targetConfigurationCount; i++)
                writer.WriteObject(_lstTargetCacheConfiguration[i]);
            writer.WriteObject(_runtimeContextValue == RtContextValue.JVCACHE ? "1" : "0");
            writer.Write(this.AutoStartBridge);
        }
    }

    /// <summary>
    /// Logging switches for the bridge: logging and error tracing default to on, while warnings,
    /// notices and debug default to off.
    /// </summary>
    [Serializable]
    public class BridgeLogConfiguration : ICloneable,ICompactSerializable
    {
        private bool traceWarnings;
        private bool traceNotices;
        private bool traceDebug;
        private bool enabled = true;
        private bool traceErrors = true;

        public BridgeLogConfiguration()
        {
            
        }

        [ConfigurationAttribute("enabled")]
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        [ConfigurationAttribute("trace-errors")]
        public bool TraceErrors
        {
            get { return traceErrors; }
            set { traceErrors = value; }
        }

        [ConfigurationAttribute("trace-notices")]
        public bool TraceNotices
        {
            get { return traceNotices; }
            set { traceNotices = value; }
        }

        [ConfigurationAttribute("trace-warnings")]
        public bool TraceWarnings
        {
            get { return traceWarnings; }
            set { traceWarnings = value; }
        }

        [ConfigurationAttribute("trace-debug")]
        public bool TraceDebug
        {
            get { return traceDebug; }
            set { traceDebug = value; }
        }


        public object Clone()
        {
            return new BridgeLogConfiguration
            {
                Enabled = Enabled,
                TraceDebug = TraceDebug,
                TraceErrors = TraceErrors,
                TraceNotices = TraceNotices,
                TraceWarnings = TraceWarnings
            };
        }

        /// <summary>
        /// The read order here (enabled, errors, warnings, notices, debug) must match Serialize. It
        /// differs from the property order, so any reordering must change both methods together.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            enabled = reader.ReadBoolean();
            traceErrors = reader.ReadBoolean();
            traceWarnings = reader.ReadBoolean();
            traceNotices = reader.ReadBoolean();
            traceDebug = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(enabled);
            writer.Write(traceErrors);
            writer.Write(traceWarnings);
            writer.Write(traceNotices);
            writer.Write(traceDebug);
        }
    }

    [Serializable]
    public class PerfCounterConfiguration : ICloneable, ICompactSerializable
    {
        private bool _perfEnabled = true;

        /// <summary>
        /// Performance counters default to enabled.
        /// </summary>
        [ConfigurationAttribute("enabled")]
        public bool PerfEnabled
        {
            get { return _perfEnabled; }
            set { _perfEnabled = value; }
        }


        public object Clone()
        {
            return new PerfCounterConfiguration { PerfEnabled = PerfEnabled };
        }

        public void Deserialize(CompactReader reader)
        {
            _perfEnabled = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_perfEnabled);
        }
    }

    /// <summary>
    /// Bridge queue settings: size defaults to 250 and optimization to on, while the eviction
    /// section stays null unless configured or deserialized.
    /// </summary>
    [Serializable]
    public class QueueConfiguration : ICloneable, ICompactSerializable
    {
        private int _size = 250;
        private bool _optimized = true;

        private QueueEvictionConfiguration _evictionConfig;
        [ConfigurationAttribute("optimized")]
        public bool OptimizationEnabled
        {
            get { return _optimized; }
            set { _optimized = value; }
        }
        
        [ConfigurationAttribute("size")]
        public int Size
        {
            get { return _size; }
            set { _size = value; }
        }

        [ConfigurationSection("eviction-policy")]
        public QueueEvictionConfiguration QueueEvictionConfig
        {
            get { return _evictionConfig; }
            set { _evictionConfig = value; }
        }
        
        /// <summary>
        /// Deep-copies the eviction section when one is present; otherwise the clone keeps a null
        /// eviction section.
        /// </summary>
        public object Clone()
        {
            QueueConfiguration clone = new QueueConfiguration();
            clone.Size = this.Size;
            clone.OptimizationEnabled = this.OptimizationEnabled;
            if (this.QueueEvictionConfig != null)
                clone.QueueEvictionConfig = this.QueueEvictionConfig.Clone() as QueueEvictionConfiguration;
            return clone;
        }

        public void Deserialize(CompactReader reader)
        {
            // The eviction section is read first, matching Serialize, and may come back null.
            _evictionConfig = reader.ReadObject() as QueueEvictionConfiguration;
            _size = reader.ReadInt32();
            _optimized = reader.ReadBoolean ();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_evictionConfig);
            writer.Write(_size);
            writer.Write(_optimized);
        }
    }

    /// <summary>
    /// Queue eviction settings, defaulting to enabled with a ratio of 10.
    /// </summary>
    [Serializable]
    public class QueueEvictionConfiguration : ICloneable, ICompactSerializable
    {
        private int _evictionRatio = 10;
        private bool _evictionEnabled = true;

        [ConfigurationAttribute("eviction-ratio")]
        public int EvictionRatio
        {
            get{return _evictionRatio;}
            set { _evictionRatio = value; }
        }

        [ConfigurationAttribute("eviction-enabled")]
        public bool EvictionEnabled
        {
            get { return _evictionEnabled; }
            set { _evictionEnabled = value; }
        }

        public object Clone()
        {
            return new QueueEvictionConfiguration { EvictionRatio = this.EvictionRatio, EvictionEnabled = this.EvictionEnabled };
        }

        public void Deserialize(CompactReader reader)
        {
            _evictionRatio = reader.ReadInt32();
            _evictionEnabled = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_evictionRatio);
            writer.Write(_evictionEnabled);
        }
    }

    /// <summary>
    /// Settings for one target cache that the bridge replicates to, including its servers ordered
    /// by priority. The replication interval and connection timeout fields have no property and
    /// travel only through Serialize and Deserialize.
    /// </summary>
    [Serializable]
    public class TargetCacheCofiguration:ICloneable,ICompactSerializable
    {
        private string _cacheID = string.Empty;
        private string _servers = string.Empty;
        private string _status;
        private int _remoteReplInterval = 100;
        private int _bulkSize = 500;
        /// <summary>
        /// Backs ConnectionRetryInterval and defaults to 3.
        /// </summary>
        private int _connectionRetires = 3;
        private int _connectionTimeout = 100;
        private bool _isClearTargetCacheEnabled ;
        private  bool _enableCompression;
        private bool _isHeartBeatEnabled = true;
        private int _replicatorVirtualQueueSize = 10;//MB
        private bool _isMaster;
        private bool _isConnected;

        /// <summary>
        /// Keys are priorities; the Servers setter takes them from array positions starting at 0.
        /// </summary>
        private Dictionary<int, BridgeServerInfo> _serversPriorityList = new Dictionary<int, BridgeServerInfo>();

        [ConfigurationAttribute("cache-id")]
        public string CacheID
        {
            get { return _cacheID; }
            set { _cacheID = value; }
        }

        [ConfigurationAttribute("status")]
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        [ConfigurationAttribute("bulk-operation-size")]
        public int BulkSize
        {
            get { return _bulkSize; }
            set { _bulkSize = value; }
        }

        [ConfigurationAttribute("enable-compression")]
        public bool EnableCompression
        {
            get { return _enableCompression; }
            set { _enableCompression = value; }
        }

        [ConfigurationAttribute("connection-retry-interval")]
        public int ConnectionRetryInterval
        {
            get { return _connectionRetires; }
            set { _connectionRetires = value; }
        }

        public bool ClearTargetEnabled
        {
            get { return _isClearTargetCacheEnabled; }
            set { _isClearTargetCacheEnabled = value; }
        }

        [ConfigurationAttribute("heart-beat-enabled")]
        public bool HeartBeatEnabled
        {
            get { return _isHeartBeatEnabled; }
            set { _isHeartBeatEnabled = value; }
        }

        [ConfigurationAttribute("replicator-virtual-queue-size", "MB")]
        public int ReplicatorVirtualQueueSize
        {
            get { return _replicatorVirtualQueueSize; }
            set { _replicatorVirtualQueueSize = value; }
        }

        [ConfigurationAttribute("is-connected")]
        public bool IsConnected
        {
            get { return _isConnected; }
            set { _isConnected = value; }
        }
        [ConfigurationAttribute("is-master")]
        public bool IsMaster
        {
            get { return _isMaster; }
            set { _isMaster = value; }
        }

       

        /// <summary>
        /// The getter expects keys running from 0 to Count-1. It places each server at the array
        /// index equal to its key and writes that key into the server's Priority, which changes the
        /// stored BridgeServerInfo objects. The setter clears the dictionary and keys each server
        /// by its position, so the server at index 0 gets priority 0.
        /// </summary>
        [ConfigurationSection("server")]
        public BridgeServerInfo[] Servers
        {
            get
            {
                BridgeServerInfo[] bridgeServers = new BridgeServerInfo[_serversPriorityList.Count];
                foreach (KeyValuePair<int, BridgeServerInfo> entry in _serversPriorityList)
                {
                    int key = entry.Key;
                    BridgeServerInfo server = entry.Value;
                    server.Priority= key;
                    bridgeServers[key] = server; ;
                }
                return bridgeServers;
            }
            set
            {
                _serversPriorityList.Clear();
                for (int i = 0; i < value.Length; i++)
                {
                    _serversPriorityList[i] = value[i];
                }
            }
        }

        /// <summary>
        /// Takes the text before the first dot of CacheID, so "cache.env.x" gives "cache"; an ID
        /// without a dot is returned whole.
        /// </summary>
        public string ActualCacheName 
        {
            get { return CacheID.Split('.')[0]; } 
        }
        /// <summary>
        /// Takes everything after the first dot, so "cache.env.x" gives "env.x". With no dot the
        /// split yields one element, and indexing [1] throws IndexOutOfRangeException.
        /// </summary>
        public string Environment
        {
            get { return CacheID.Split(new char[]{'.'},2)[1]; }
        }
        /// <summary>
        /// Servers passes through the getter and setter, so the clone gets its own dictionary but
        /// the same BridgeServerInfo objects. The replication interval and connection timeout are
        /// not copied and keep their defaults in the clone.
        /// </summary>
        public object Clone()
        {
            return new TargetCacheCofiguration
                       {
                           BulkSize = BulkSize,
                           CacheID = CacheID,
                           Status = Status,
                           ConnectionRetryInterval = ConnectionRetryInterval,
                           Servers = Servers,
                           EnableCompression = EnableCompression,
                           ClearTargetEnabled = ClearTargetEnabled,
                           HeartBeatEnabled = HeartBeatEnabled,
                           ReplicatorVirtualQueueSize = ReplicatorVirtualQueueSize,
                           IsMaster = IsMaster,
                           IsConnected = IsConnected
                       };
        }

        /// <summary>
        /// Must read in the order Serialize writes. Servers arrive as a count followed by key and
        /// value pairs; a repeated key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            _cacheID = reader.ReadObject() as string;
            _status = reader.ReadObject() as string;
            _remoteReplInterval = reader.ReadInt32();
            _bulkSize = reader.ReadInt32();
            _connectionRetires = reader.ReadInt32();
            _connectionTimeout = reader.ReadInt32();
            _isClearTargetCacheEnabled = reader.ReadBoolean();
            _enableCompression = reader.ReadBoolean();
            _isHeartBeatEnabled = reader.ReadBoolean();
            _replicatorVirtualQueueSize = reader.ReadInt32();
            _isMaster = reader.ReadBoolean();
            _isConnected = reader.ReadBoolean();
            _serversPriorityList = new Dictionary<int, BridgeServerInfo>();

            int managersCount = reader.ReadInt32();
            for (int i = 0; i < managersCount; i++)
                _serversPriorityList.Add(reader.ReadInt32(), reader.ReadObject() as BridgeServerInfo);   
        }

        /// <summary>
        /// Writes the server dictionary as its count followed by each priority key and its server,
        /// the shape Deserialize reads back.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_cacheID);
            writer.WriteObject(_status);
            writer.Write(_remoteReplInterval);                  
            writer.Write(_bulkSize);
            writer.Write(_connectionRetires);
            writer.Write(_connectionTimeout);  
            writer.Write(_isClearTargetCacheEnabled);
            writer.Write(_enableCompression);
            writer.Write(_isHeartBeatEnabled);
            writer.Write(_replicatorVirtualQueueSize);
            writer.Write(_isMaster);
            writer.Write(_isConnected);
            writer.Write(_serversPriorityList.Count);

            IDictionaryEnumerator serversPriorityListEnum = _serversPriorityList.GetEnumerator();

            while (serversPriorityListEnum.MoveNext())
            {
                writer.Write((int)serversPriorityListEnum.Key);
                writer.WriteObject(serversPriorityListEnum.Value);
            }

        }
    }
}
