/*
 * Answers a monitoring tool's remote calls about one cache on this node, reading live state from
 * the caches the CacheServer holds. A static constructor registers the wire types, Start wraps one
 * new instance in an RPC service, and Initialize binds the cache name that BoundCache looks up
 * again on every call, so a cache stopped and started under that name is seen. A one-second timer
 * drives Sample, which recomputes process CPU usage and closes the current second of each cache
 * tracker that CountersOf creates on a first per-second read. Event reads keep a byte offset into
 * the events log between calls, and API logging keeps one pending queue per monitor id, filled
 * only when GetAPILogData drains the shared log manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Messaging;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.RPCFramework;
using Alachisoft.NCache.Common.RPCFramework.DotNetRPC;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.SocketServer.Resp;
using Alachisoft.NCache.SocketServer.RuntimeLogging;

namespace Alachisoft.NCache.Management
{
    using Cache = Alachisoft.NCache.Caching.Cache;

    /// <summary>
    /// The service's monitoring side: what the monitor asks a cache server about the cache it is
    /// bound to (<see cref="Initialize"/>), read from the caches this service runs. It serves one
    /// node, this one, at the address it is given. Counters per second are the changes counted in
    /// the last whole second.
    /// </summary>
    public class MonitorServer : IMonitorServer, IDisposable
    {
        /// <summary>The monitor's default port for it.</summary>
        public const int DefaultPort = 9803;

        /// <summary>
        /// Caches are looked up here by name on each call; none is held by this class.
        /// </summary>
        private readonly CacheServer _cacheServer;
        /// <summary>
        /// Serves both as the RPC listen address and as this node's identity; its IP also picks the
        /// NIC, fills ServerIPAddress and InstanceID, and filters the client counters.
        /// </summary>
        private readonly Address _address;
        /// <summary>
        /// One tracker per cache name, replaced when the name maps to a different Cache object.
        /// </summary>
        private readonly Dictionary<string, CacheCounters> _counters = new Dictionary<string, CacheCounters>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer _sampler;
        /// <summary>
        /// CPU baseline taken at construction, so the first Sample measures the time since then.
        /// </summary>
        private TimeSpan _lastCpuTime = Process.GetCurrentProcess().TotalProcessorTime;
        private DateTime _lastSample = DateTime.UtcNow;
        private double _cpuUsage;
        private string _cacheId;
        private readonly object _eventLock = new object();
        private readonly Dictionary<string, List<APIRuntimeLogItem>> _apiLogs = new Dictionary<string, List<APIRuntimeLogItem>>(StringComparer.OrdinalIgnoreCase);
        private string[] _eventSources;
        /// <summary>
        /// Byte position in the events log just after the last whole line consumed; Register resets
        /// it.
        /// </summary>
        private long _eventOffset;

        /// <summary>
        /// Runs once, before the first instance is made, so the types are known before any reply is
        /// serialized.
        /// </summary>
        static MonitorServer()
        {
            // The same handles the monitor registers, so each end reads the other's types by name.
            CompactFormatterServices.RegisterCompactType(typeof(TargetMethodParameter), 165, null);
            CompactFormatterServices.RegisterCompactType(typeof(CacheNodeStatistics), 221, null);
            CompactFormatterServices.RegisterCompactType(typeof(ServerNode), 222, null);
            CompactFormatterServices.RegisterCompactType(typeof(EventViewerEvent), 223, null);
            CompactFormatterServices.RegisterCompactType(typeof(Node), 224, null);
            CompactFormatterServices.RegisterCompactType(typeof(Address), 110, null);
            CompactFormatterServices.RegisterCompactType(typeof(ClientNode), 226, null);
            CompactFormatterServices.RegisterCompactType(typeof(ConfiguredCacheInfo), 227, null);
            CompactFormatterServices.RegisterCompactType(typeof(ClientProcessStats), 228, null);
            CompactFormatterServices.RegisterCompactType(typeof(APIRuntimeLogItem), 237, null);
        }

        public MonitorServer(CacheServer cacheServer, IPAddress address, int port)
        {
            _cacheServer = cacheServer;
            _address = new Address(address, port);
            // First tick after one second, then every second, so a per-second value can lag by up
            // to a second.
            _sampler = new Timer(_ => Sample(), null, 1000, 1000);
        }

        /// <summary>Serves a new monitoring side over the address and port; Stop the service to end it.</summary>
        public static RPCService<MonitorServer> Start(CacheServer cacheServer, IPAddress address, int port)
        {
            // One MonitorServer serves every call of the service; the caller keeps the returned
            // service to stop it.
            RPCService<MonitorServer> service = new RPCService<MonitorServer>(new TargetObject<MonitorServer>(new MonitorServer(cacheServer, address, port)));
            service.Start(address, port);
            return service;
        }

        private Cache BoundCache
        {
            // Before Initialize the name is null, for which the lookup returns null, so every
            // bound-cache query reports no cache; the credential arguments are passed empty.
            get { return _cacheServer.GetCacheInstanceIgnoreReplica(_cacheId, null, null, false, false, false, string.Empty, false); }
        }

        private ServerNode ThisNode
        {
            // The node's name is the IP's string form.
            get { return new ServerNode(_address.IpAddress.ToString(), _address); }
        }

        public void Initialize(string cacheId)
        {
            // The name is not checked; calls for a name this service does not hold find no cache.
            _cacheId = cacheId;
        }

        public Hashtable GetSnmpPorts()
        {
            // No SNMP ports are kept: the table is empty.
            return new Hashtable();
        }

        public ConfiguredCacheInfo[] GetAllConfiguredCaches()
        {
            List<ConfiguredCacheInfo> caches = new List<ConfiguredCacheInfo>();
            // Only running caches are listed, and each as a local topology.
            foreach (string name in _cacheServer.RunningCaches)
                caches.Add(new ConfiguredCacheInfo { CacheId = name, Topology = CacheTopology.Local });
            return caches.ToArray();
        }

        public ConfiguredCacheInfo GetCacheConfigurationInfo()
        {
            // Null when no cache this service holds is bound.
            return BoundCache == null ? null : new ConfiguredCacheInfo { CacheId = BoundCache.Name, Topology = CacheTopology.Local };
        }

        public CacheNodeStatistics[] GetCacheStatistics()
        {
            Cache cache = BoundCache;
            // Always exactly one entry, for this node; a bound cache that is stopped still yields
            // NotRunning with zero counts.
            CacheNodeStatistics stats = new CacheNodeStatistics(ThisNode) { Status = CacheNodeStatus.NotRunning };
            if (cache != null && cache.IsRunning)
            {
                stats.Status = CacheNodeStatus.Running;
                stats.ItemCount = cache.Count;
                stats.DataSize = cache.Size;
                // Capacity comes from the cache's implementation, not its current size.
                stats.TotalCacheSize = cache.Context.CacheImpl.MaxSize;
            }
            return new[] { stats };
        }

        public double? GetPercentageCPUUsage()
        {
            // The value Sample last computed; 0 before the first tick.
            return _cpuUsage;
        }

        /// <summary>
        /// The service's events (log-files/events.log of the install) of the sources named, from
        /// the start of this service on; each call of <see cref="GetLatestEvents"/> returns those
        /// written since the last.
        /// </summary>
        public void RegisterEventViewerEvents(string[] sources)
        {
            lock (_eventLock)
            {
                // Resetting to 0 rereads the file from its start; the process start-time check in
                // GetLatestEvents keeps out events from before this service started.
                _eventSources = sources;
                _eventOffset = 0;
            }
        }

        public void UnRegisterEventViewerEvents()
        {
            lock (_eventLock)
                _eventSources = null;
        }

        public EventViewerEvent[] GetLatestEvents()
        {
            List<EventViewerEvent> events = new List<EventViewerEvent>();
            lock (_eventLock)
            {
                // The file is opened anew on each call and nothing stays open between calls.
                string file = Path.Combine(AppUtil.InstallDir, "log-files", "events.log");
                if (_eventSources == null || !File.Exists(file))
                    return events.ToArray();
                // Events written before this process started are skipped.
                DateTime started = Process.GetCurrentProcess().StartTime;
                // Sharing read, write and delete lets the writer keep appending and lets the file
                // be replaced while it is read.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file shorter than the offset is taken as a new file and read from its
                    // start.
                    if (stream.Length < _eventOffset)
                        _eventOffset = 0;
                    stream.Seek(_eventOffset, SeekOrigin.Begin);
                    StreamReader reader = new StreamReader(stream);
                    string text = reader.ReadToEnd();
                    // Only text up to the last newline is consumed, so a half-written last line
                    // waits for the next call; with no newline at all, end is 0 and nothing is
                    // consumed.
                    int end = text.LastIndexOf('\n') + 1;
                    // The offset is in bytes and the text in characters: if 10 characters come
                    // back with the last newline at index 7, 8 characters are parsed and their
                    // UTF-8 length (8, or more with any non-ASCII character) is added.
                    _eventOffset += System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, end));
                    // The split leaves an empty last piece after the final newline, which the
                    // field-count check drops.
                    foreach (string line in text.Substring(0, end).Split('\n'))
                    {
                        // time, type, source, category=, id=, message
                        string[] fields = line.TrimEnd('\r').Split(new[] { '\t' }, 6);
                        // The split stops at 6 parts, so tabs inside the message stay in the last
                        // field.
                        DateTime time;
                        EventLogEntryType type;
                        // A line is dropped when it has too few fields, an unreadable time, a time
                        // before this process started, an unknown entry type, or a source not
                        // registered.
                        if (fields.Length < 6 || !DateTime.TryParse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out time) || time < started
                            || !Enum.TryParse(fields[1], out type) || Array.IndexOf(_eventSources, fields[2]) < 0)
                            continue;
                        long id;
                        // The id follows '=' in the fifth field; with no '=', IndexOf gives -1 and
                        // the whole field is parsed, and a failed parse leaves 0.
                        long.TryParse(fields[4].Substring(fields[4].IndexOf('=') + 1), out id);
                        // Every event is stamped with this machine's name.
                        events.Add(new EventViewerEvent { EventType = type, TimeGenerated = time, Source = fields[2], InstanceID = id, Machine = Environment.MachineName, Message = fields[5] });
                    }
                }
            }
            return events.ToArray();
        }

        /// <summary>
        /// This node has one address, so the cluster and socket-server NICs are the same.
        /// </summary>
        public string GetClusterNIC() { return GetNICForIP(_address.IpAddress.ToString()); }
        public string GetSocketServerNIC() { return GetNICForIP(_address.IpAddress.ToString()); }

        /// <summary>The name of the network interface that has the address; null when none has.</summary>
        public string GetNICForIP(string ip)
        {
            // Interfaces are matched by string form and the first match in enumeration order wins.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.ToString() == ip)
                        return nic.Name;
            return null;
        }

        /// <summary>
        /// This node counts as a server once a cache is bound, running or not; the running lists
        /// below also need it running.
        /// </summary>
        public Node[] GetCacheServers() { return BoundCache == null ? new Node[0] : new Node[] { ThisNode }; }
        public Node[] GetUpdatedCacheServers() { return GetCacheServers(); }
        public ServerNode[] GetRunningCacheServers() { return BoundCache != null && BoundCache.IsRunning ? new[] { ThisNode } : new ServerNode[0]; }
        public ServerNode[] GetUpdatedRunningCacheServers() { return GetRunningCacheServers(); }

        public ClientNode[] GetCacheClients()
        {
            List<ClientNode> clients = new List<ClientNode>();
            // Ports are given as 0, and a client with no IP shows as loopback.
            foreach (ClientInfo info in BoundCache?.ConnectedClients ?? new ClientInfo[0])
                clients.Add(new ClientNode(info.ClientID, new Address(info.IPAddress ?? IPAddress.Loopback, 0)));
            return clients.ToArray();
        }

        public ClientNode[] GetUpdatedCacheClients() { return GetCacheClients(); }

        public ClientProcessStats[] GetClientProcessStats()
        {
            List<ClientProcessStats> stats = new List<ClientProcessStats>();
            // Both snapshots are taken once and matched against each connected client.
            ClientManager[] connections = ConnectionManager.ConnectedClients;
            List<RespClientEntry> respClients = RespClientDirectory.ClientsOf(_cacheId);
            foreach (ClientInfo info in BoundCache?.ConnectedClients ?? new ClientInfo[0])
            {
                // Null when the client has no connection here; its port and byte counts are then
                // 0.
                ClientManager connection = Array.Find(connections, c => c.ClientID == info.ClientID);
                // A RESP client is its connection (its process id is its port, as its ClientInfo says); the node's pub/sub client stands for the connections subscribed through it.
                List<RespClientEntry> resp = respClients.FindAll(r => r.ClientId == info.ClientID || (r.Info == null && info.ClientID.StartsWith("resp$")));
                // Each matching RESP entry becomes its own row; an entry with no Info uses its
                // port as the process id, so a pub/sub client with three such connections yields
                // three rows.
                foreach (RespClientEntry r in resp)
                    stats.Add(new ClientProcessStats { Address = new Address(r.Address, r.Port), ProcessID = (r.Info?.ProcessID ?? r.Port).ToString(), ServerIPAddress = _address.IpAddress.ToString(), BytesSent = r.BytesSent, BytesReceived = r.BytesReceived });
                // A client shown through RESP rows gets no row of its own, so it is not counted
                // twice.
                if (resp.Count > 0) continue;
                stats.Add(new ClientProcessStats { Address = new Address(info.IPAddress ?? IPAddress.Loopback, connection?.ClientSocketId.Port ?? 0), ProcessID = info.ProcessID.ToString(), ServerIPAddress = _address.IpAddress.ToString(),
                    BytesSent = connection?.BytesSent ?? 0, BytesReceived = connection?.BytesReceived ?? 0 });
            }
            return stats.ToArray();
        }

        /// <summary>
        /// Turns the API log of this service on for the monitor (the client calls its command
        /// handlers log); it stays on while any monitor has it started.
        /// </summary>
        public void StartAPILogging(string cacheId, string monitorId, string version)
        {
            // The dictionary's lock also guards switching the shared log manager on and off.
            lock (_apiLogs)
            {
                // A monitor that starts again keeps its queue and pending items; cacheId and
                // version are not used.
                if (!_apiLogs.ContainsKey(monitorId))
                    _apiLogs[monitorId] = new List<APIRuntimeLogItem>();
                // The manager is shared by the whole process and created only once while logging
                // is on.
                if (APILogManager.APILogManger == null)
                    APILogManager.APILogManger = new APILogManager();
                APILogManager.EnableLogging = true;
            }
        }

        public void StopAPILogging(string cacheId, string monitorId)
        {
            lock (_apiLogs)
            {
                // Logging stays on while another monitor remains; the last one to stop turns it
                // off and drops the manager along with any items not yet taken.
                _apiLogs.Remove(monitorId);
                if (_apiLogs.Count == 0)
                {
                    APILogManager.EnableLogging = false;
                    APILogManager.APILogManger = null;
                }
            }
        }

        /// <summary>The calls logged since the monitor's last call; refused when it has not started logging here.</summary>
        public List<APIRuntimeLogItem> GetAPILogData(string cacheId, string monitorId)
        {
            lock (_apiLogs)
            {
                List<APIRuntimeLogItem> pending;
                if (!_apiLogs.TryGetValue(monitorId, out pending))
                    throw new APILoggingException("API logging is not started on this server for monitor '" + monitorId + "'.");
                // Items taken from the shared manager are fanned out to every monitor's queue, so
                // one monitor's call fills the others' queues and each monitor still sees each
                // item once.
                APILogManager log = APILogManager.APILogManger;
                if (log != null)
                    foreach (APILogItem item in log.TakeItems())
                    {
                        APIRuntimeLogItem logged = new APIRuntimeLogItem(item.ExceptionMessage)
                        {
                            InstanceID = _address.IpAddress.ToString(),
                            ClientID = item.ClientID,
                            ClientNode = item.ClientIP,
                            GeneratedTime = item.LoggingTime,
                            ExecutionTime = item.ExecutionTime,
                            MethodName = item.MethodName,
                            RuntimeParameters = new Hashtable(item.Arguments)
                        };
                        // The same item object is shared by all queues.
                        foreach (List<APIRuntimeLogItem> queue in _apiLogs.Values)
                            queue.Add(logged);
                    }
                // A copy is returned and the queue emptied, so each call yields only what arrived
                // since the last.
                List<APIRuntimeLogItem> items = new List<APIRuntimeLogItem>(pending);
                pending.Clear();
                return items;
            }
        }

        /// <summary>The bound cache's topics: the messages each holds and its subscriptions.</summary>
        public Dictionary<string, TopicStats> GetTopicStats()
        {
            // Keyed by topic name; empty when no running cache is bound.
            Dictionary<string, TopicStats> stats = new Dictionary<string, TopicStats>();
            Cache cache = BoundCache;
            if (cache == null || !cache.IsRunning)
                return stats;
            // Topics come from the backup list; each count is a fresh read of the topic's message
            // ids.
            foreach (TopicBackupItem topic in cache.GetTopicsForBackup())
                stats[topic.TopicName] = new TopicStats
                {
                    TopicName = topic.TopicName,
                    CurrentMessageCount = cache.GetTopicMessageIds(topic.TopicName).Length,
                    SubscriberCount = topic.Subscriptions.Count
                };
            return stats;
        }

        /// <summary>A counter of the named cache; replicas are kept by none of these caches.</summary>
        public double GetCounterValue(string counterName, string category, string cacheId, bool replica)
        {
            // This cache is named by the call, not the bound one; the replica flag is not used.
            Cache cache = _cacheServer.GetCacheInstanceIgnoreReplica(cacheId, null, null, false, false, false, string.Empty, false);
            if (cache == null || !cache.IsRunning)
                throw new ManagementException("Cache '" + cacheId + "' is not running on this server.");
            // Client counters sum the per-second rates of this service's connections to this cache
            // whose client IP is this server's address: two such connections at 40 and 15
            // requests/sec give 55.
            if (category == "NCache Client")
            {
                // The client counters of this machine (the monitor asks the server at a client's
                // address): what this service sees of the cache's clients connected from it.
                if (counterName != "Client Requests/sec" && counterName != "Client Responses/sec")
                    throw new ManagementException("This server keeps no client counter '" + counterName + "'.");
                // Only connections whose executer is a socket-server cache wrapper can match.
                double value = 0;
                foreach (ClientManager client in ConnectionManager.ConnectedClients)
                    if ((client.CmdExecuter as Alachisoft.NCache.SocketServer.NCache)?.Cache == cache && client.ClientIP == _address.IpAddress.ToString())
                        value += (counterName == "Client Requests/sec" ? client.RequestsPerSec : client.ResponsesPerSec).Value;
                return value;
            }
            // Any category but the main one is read from the cache's module statistics.
            if (category != "NCache")
            {
                // A caching module's counters (the category it publishes them under, such as "NCache Lucene").
                if (cache.Context.ModulePerfStatsColl == null)
                    throw new ManagementException("Cache '" + cacheId + "' keeps no counters of category '" + category + "'.");
                return cache.Context.ModulePerfStatsColl.GetCounterValue(counterName);
            }
            // Count and size are read directly; every other name is a per-second rate.
            switch (counterName)
            {
                case "Count": return cache.Count;
                case "Cache Size": return cache.Size;
            }
            // A first read creates the tracker, which counts only from then, so it reports 0 until
            // a sample has passed.
            return CountersOf(cache).PerSecond(counterName);
        }

        /// <summary>The cache counters are read through GetCounterValue.</summary>
        public bool GetCountersInfo() { return true; }

        private CacheCounters CountersOf(Cache cache)
        {
            lock (_counters)
            {
                CacheCounters counters;
                // A different Cache object under the name means a restart, so the counts of the
                // old instance are not reused.
                if (!_counters.TryGetValue(cache.Name, out counters) || counters.Cache != cache)
                    _counters[cache.Name] = counters = new CacheCounters(cache);
                return counters;
            }
        }

        private void Sample()
        {
            Process process = Process.GetCurrentProcess();
            DateTime now = DateTime.UtcNow;
            TimeSpan cpu = process.TotalProcessorTime;
            // CPU time used over wall time, per core: 500 ms in 1000 ms on 4 cores gives
            // 100·500/1000/4 = 12.5; the Max keeps the divisor at least 1 ms.
            _cpuUsage = 100.0 * (cpu - _lastCpuTime).TotalMilliseconds / Math.Max(1, (now - _lastSample).TotalMilliseconds) / Environment.ProcessorCount;
            _lastCpuTime = cpu;
            _lastSample = now;
            // Trackers of stopped caches are skipped and keep their last rates.
            lock (_counters)
                foreach (CacheCounters counters in _counters.Values)
                    if (counters.Cache.IsRunning)
                        counters.Sample();
        }

        public void Dispose()
        {
            // Only the sampler stops; the RPC service is stopped through the object Start
            // returned.
            _sampler.Dispose();
        }

        /// <summary>Counts a cache's changes and reads; Sample closes each second.</summary>
        private sealed class CacheCounters
        {
            /// <summary>
            /// Running totals raised from the cache's event handlers on any thread, hence the
            /// interlocked updates.
            /// </summary>
            private long _additions, _updates, _deletes;
            /// <summary>
            /// Slots are additions, updates, deletes, hits, misses; _last holds the totals at the
            /// previous sample and _rates the change since.
            /// </summary>
            private long[] _last = new long[5], _rates = new long[5];

            public CacheCounters(Cache cache)
            {
                Cache = cache;
                cache.ItemAdded += (key, context) => Interlocked.Increment(ref _additions);
                cache.ItemUpdated += (key, context) => Interlocked.Increment(ref _updates);
                cache.ItemRemoved += (key, value, reason, flag, context) => Interlocked.Increment(ref _deletes);
            }

            public Cache Cache { get; }

            public void Sample()
            {
                // Hits and misses are the cache's own cumulative statistics; the other three are
                // counted here.
                long[] totals = { Interlocked.Read(ref _additions), Interlocked.Read(ref _updates), Interlocked.Read(ref _deletes), Cache.Statistics.HitCount, Cache.Statistics.MissCount };
                for (int i = 0; i < totals.Length; i++)
                    Interlocked.Exchange(ref _rates[i], totals[i] - _last[i]);
                // The new array replaces the old one; it is not copied.
                _last = totals;
            }

            public double PerSecond(string counterName)
            {
                switch (counterName)
                {
                    case "Additions/sec": return Interlocked.Read(ref _rates[0]);
                    case "Updates/sec": return Interlocked.Read(ref _rates[1]);
                    case "Deletes/sec": return Interlocked.Read(ref _rates[2]);
                    case "Hits/sec": return Interlocked.Read(ref _rates[3]);
                    case "Misses/sec": return Interlocked.Read(ref _rates[4]);
                    case "Fetches/sec": return Interlocked.Read(ref _rates[3]) + Interlocked.Read(ref _rates[4]);
                    // The sum of all five slots: 10 additions, 2 updates, 1 delete, 30 hits and 5
                    // misses give 48 requests.
                    case "Requests/sec":
                        double sum = 0;
                        for (int i = 0; i < 5; i++) sum += Interlocked.Read(ref _rates[i]);
                        return sum;
                }
                // GetCounterValue passes this exception on to the caller.
                throw new ArgumentException("This server keeps no counter '" + counterName + "'.");
            }
        }
    }
}
