/*
 * Buffers monitoring events per node until a poller collects them. Every On* handler first checks
 * IsActive. Most handlers also require the node key to be in the connected-address list. The
 * handler then appends to, or replaces, the GraphEntry stored under that key. The key is the node
 * name with " (replica)" added for replicas, or "global" for cache size. GetStats copies and
 * clears the buffer and records the poll time. If no poll happens for three minutes, IsActive
 * empties the buffer and rejects events until the next poll. The join and leave handlers control
 * which addresses are accepted, and the receiver type decides whether the server or client address
 * list is used.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Web.Controller
{
    internal class WebStatsReceiver : IGraphWidget, IClusterWidget, IClusterHealthWidget, ICacheSizeWidget, ILuceneIndexSizeWidget, IEventViewerWidget, IClientProcessStatsWidget, ITopicStatsWidget, IAPILogsViewWidget
    {
        /// <summary>
        /// One GraphEntry per node key. The type of object held in Values depends on which handler
        /// created the entry.
        /// </summary>
        private Dictionary<string, GraphEntry> _dataBuffer;
        /// <summary>
        /// Only one of the two address lists is used by a given instance, chosen by _receiverType
        /// through ConnectedIpAddresses.
        /// </summary>
        private List<string> _connectedServerIpAddresses = new List<string>();
        private List<string> _connectedClientIpAddresses = new List<string>();
        /// <summary>
        /// Set at construction, so events are accepted for three minutes before the first poll.
        /// </summary>
        private DateTime _lastPollTimestamp = DateTime.Now;

        /// <summary>
        /// When DebugCounter matches an incoming counter name, _debuggingStats is set, and GetStats
        /// then writes the buffer size to the console on every fetch.
        /// </summary>
        static string DebugCounter; public bool _debuggingStats = false;

        #region "   Properties  "
        public List<string> ConnectedIpAddresses {
            get {
                // Returns the live list rather than a copy. The join and leave handlers lock and
                // modify it directly.
                return _receiverType == ReceiverType.Server ? _connectedServerIpAddresses : _connectedClientIpAddresses;
            }
        }

        /// <summary>
        /// Not being used currently by any of the Widgets
        /// </summary>
        public DateTime GraphStartTime { get => default; set { } }

        private ReceiverType _receiverType { get; }

        public enum ReceiverType
        {
            Server,
            Client
        }

        /// <summary>
        /// Both delegates point to handlers with empty bodies, so node-left and node-removed
        /// notifications have no effect here.
        /// </summary>
        public WidgetNodeLeft OnNodeLeft { get; }
        public WidgetNodeRemoved OnNodeRemoved { get; }

        public bool Default { get; set; }
        #endregion
        /// <summary>
        /// Defaults to Server, which selects the server address list.
        /// </summary>
        public WebStatsReceiver(ReceiverType receiverType = ReceiverType.Server)
        {
            OnNodeLeft = NodeLeftHandler;
            OnNodeRemoved = NodeRemovedHandler;
            _receiverType = receiverType;
            _dataBuffer = new Dictionary<string, GraphEntry>();
        }

        /// <summary>
        /// Reading this property has a side effect. Example: with the last poll at 10:00:00, a read
        /// at 10:03:01 clears the buffer and returns false. It keeps returning false until GetStats
        /// resets _lastPollTimestamp.
        /// </summary>
        private bool IsActive
        {
            get
            {
                // check if 3 minutes past since last poll
                if (_lastPollTimestamp.AddMinutes(3) < DateTime.Now)
                {
                    if (_dataBuffer.Count > 0)
                    {
                        // ensure atomicity by locking
                        lock (_dataBuffer)
                        {

                            // clear the buffer if stats were not fetched
                            _dataBuffer.Clear();
                        }
                    }
                    return false;
                }
                return true;
            }
        }

        #region "   ICacheWidget    "

        /// <summary>
        /// Buffer a graph point when a counter value is raised
        /// </summary>

        public void OnDrawPoint(object sender, GraphEventArgs e)
        {

            if (DebugCounter != null && e.Counter != null && string.Compare(e.Counter, DebugCounter) == 0)
            {
                _debuggingStats = true;
            }

            // the buffer not active buffer, allow no updates.
            if (!IsActive || !ConnectedIpAddresses.Contains(e.IsReplica ? e.Node + " (replica)" : e.Node))
            {
                return;
            }

            // ensure atomicity by locking
            lock (_dataBuffer)
            {
                // Each point is stamped with its arrival time, so several points for one node pile
                // up between two polls.
                if (_dataBuffer.ContainsKey(e.IsReplica ? e.Node + " (replica)" : e.Node))
                {
                    _dataBuffer[e.IsReplica ? e.Node + " (replica)" : e.Node].Values.Add(new KeyValuePair<DateTime, object>(DateTime.Now, e.Value));
                }
                else
                {
                    _dataBuffer.Add(e.IsReplica ? e.Node + " (replica)" : e.Node,
                        new GraphEntry()
                        {
                            CounterName = e.Counter,
                            NodeIp = e.IsReplica ? e.Node + " (replica)" : e.Node,
                            Values = new List<object>() { new KeyValuePair<DateTime, object>(DateTime.Now, e.Value) }
                        });
                }
            }
        }

        #endregion

        #region "   IClusterWidget  "
        /// <summary>
        /// Draw ClusterHealthDetails when clusterhealth event is raised
        /// </summary>
        public void OnClusterHealthDetails(object sender, ClusterHealthEventArgs e)
        {
            // Cluster health is checked only against IsActive and not against the
            // connected-address list.
            if (DebugCounter != null && string.Compare("cluster-health", DebugCounter) == 0)
            {
                _debuggingStats = true;
            }


            if (!IsActive)
            {
                return;
            }

            lock (_dataBuffer)
            {
                if (_dataBuffer.ContainsKey(e.IsReplica ? e.Node + " (replica)" : e.Node))
                {
                    // The first value is overwritten, so each node keeps only its latest health
                    // event.
                    _dataBuffer[e.IsReplica ? e.Node + " (replica)" : e.Node].Values[0] = e;
                }
                else
                {
                    _dataBuffer.Add(e.IsReplica ? e.Node + " (replica)" : e.Node,
                        new GraphEntry
                        {
                            CounterName = "cluster-health",
                            NodeIp = e.IsReplica ? e.Node + " (replica)" : e.Node,
                            Values = new List<object>() { e }
                        });
                }
            }
        }
        #endregion

        #region ICacheSizeWidget

        /// <summary>
        /// Draw CacheSize when cachesize event is raised
        /// </summary>
        public void OnDrawCacheSize(object sender, CacheSizeEventArgs e)
        {
            // Cache-size events are accepted only after "global" has been added as a connected
            // address.
            if (!IsActive || !ConnectedIpAddresses.Contains("global"))
            {
                return;
            }
            // ensure atomicity by locking
            lock (_dataBuffer)
            {

                if (_dataBuffer.ContainsKey("global"))
                {
                    // CacheSize[i] is paired with Node[i], and null nodes are skipped. Node must
                    // therefore have at least as many entries as CacheSize.
                    for (int i = 0; i < e.CacheSize.Count; i++)
                    {
                        if (e.Node[i] != null)
                        {
                            if (e.Node[i].IsReplica)
                            {
                                // Each value is an address/size pair, with replicas told apart by
                                // the " (replica)" suffix.
                                _dataBuffer["global"].Values.Add(new KeyValuePair<string, double>(e.Node[i].Address.IpAddress.ToString() + " (replica)", e.CacheSize[i]));
                            }
                            else
                            {
                                _dataBuffer["global"].Values.Add(new KeyValuePair<string, double>(e.Node[i].Address.IpAddress.ToString(), e.CacheSize[i]));
                            }
                        }
                    }
                }
                else
                {
                    var nodesList = new List<object>();

                    for (int i = 0; i < e.CacheSize.Count; i++)
                    {
                        if (e.Node[i] != null)
                        {
                            if (e.Node[i].IsReplica)
                            {
                                nodesList.Add(new KeyValuePair<string, double>(e.Node[i].Address.IpAddress.ToString() + " (replica)", e.CacheSize[i]));
                            }
                            else
                            {
                                nodesList.Add(new KeyValuePair<string, double>(e.Node[i].Address.IpAddress.ToString(), e.CacheSize[i]));
                            }
                        }
                    }
                    // The global entry is only created when the first node is non-null, and that
                    // node's address becomes the entry's NodeIp.
                    if (e.Node[0] != null)
                        _dataBuffer.Add("global",
                            new GraphEntry()
                            {
                                CounterName = "cache-size-usage",
                                NodeIp = e.Node[0].Address.IpAddress.ToString(),
                                Values = nodesList
                            });
                }
            }
        }
        #endregion

        #region ILuceneIndexSizeWidget

        /// <summary>
        /// Follows the same key and connection rules as OnDrawPoint. Values are stored as
        /// node-name/value pairs instead of timestamped points.
        /// </summary>
        public void OnDrawIndexSize(object sender, GraphEventArgs e)
        {
            if (!IsActive || !ConnectedIpAddresses.Contains(e.IsReplica ? e.Node + " (replica)" : e.Node))
            {
                return;
            }
            lock (_dataBuffer)
            {
                if (_dataBuffer.ContainsKey(e.IsReplica ? e.Node + " (replica)" : e.Node))
                {
                    _dataBuffer[e.IsReplica ? e.Node + " (replica)" : e.Node].Values.Add(new KeyValuePair<string, double>(e.IsReplica ? e.Node + " (replica)" : e.Node, e.Value));
                }
                else
                {
                    _dataBuffer.Add(e.IsReplica ? e.Node + " (replica)" : e.Node,
                         new GraphEntry()
                         {
                             CounterName = e.Counter,
                             NodeIp = e.IsReplica ? e.Node + " (replica)" : e.Node,
                             Values = new List<object>() { new KeyValuePair<string, double>(e.IsReplica ? e.Node + " (replica)" : e.Node, e.Value) }
                         });
                }
            }
        }

        #endregion

        #region IEventViewerWidget

        public void OnEventViewerDetails(object sender, EventViewerEventArgs e)
        {
            if (!IsActive || !ConnectedIpAddresses.Contains(e.Node))
            {
                return;
            }
            lock (_dataBuffer)
            {
                if (_dataBuffer.ContainsKey(e.Node))
                {
                    // Event details are appended, so all events received since the last poll are
                    // kept.
                    _dataBuffer[e.Node].Values.Add(e.EventDetails);
                }
                else
                {
                    _dataBuffer.Add(e.Node,
                         new GraphEntry()
                         {
                             CounterName = "system-alerts",
                             NodeIp = e.Node,
                             Values = new List<object>() { { e.EventDetails } }
                         });
                }
            }

        }

        #endregion

        #region IClientProcessStatsWidget

        /// <summary>
        /// The stats list is built outside the lock. The lock is then held only while the buffer is
        /// updated.
        /// </summary>
        public void OnClientProcessStats(object sender, ClientProcessStatsEventArgs e)
        {
            if (!IsActive || !ConnectedIpAddresses.Contains(e.Node))
            {
                return;
            }

            var processStatsEntries = new List<object>();
            foreach (ClientProcessStats processStats in e.ClientProcessStatsList)
            {
                // Each process's stats are paired with that process's IP address.
                processStatsEntries.Add(new KeyValuePair<string, ClientProcessStats>(processStats.Address.IpAddress.ToString(),
                 processStats));
            }
            lock (_dataBuffer)
            {
                if (_dataBuffer.ContainsKey(e.Node))
                {
                    // Existing values are replaced rather than appended, so a poll returns only
                    // the latest snapshot for the node.
                    _dataBuffer[e.Node].Values.Clear();
                    _dataBuffer[e.Node].Values.AddRange(processStatsEntries);
                }
                else
                {
                    _dataBuffer.Add(e.Node,
                         new GraphEntry()
                         {
                             CounterName = "c-process-stats",
                             NodeIp = e.Node,
                             Values = new List<object>(processStatsEntries)
                         });
                }
            }
        }

        #endregion

        #region ITopicStatsWidget

        public void OnTopicStats(object sender, TopicStatsEventArgs e)
        {
            if (!IsActive || !ConnectedIpAddresses.Contains(e.Node))
            {
                return;
            }

            lock (_dataBuffer)
            {
                if (_dataBuffer.ContainsKey(e.Node))
                {
                    // Each topic-stats dictionary is appended as one value per event.
                    _dataBuffer[e.Node].Values.Add(e.TopicStatsDic);
                }
                else
                {
                    _dataBuffer.Add(e.Node,
                         new GraphEntry()
                         {
                             CounterName = "topic-stats",
                             NodeIp = e.Node,
                             Values = new List<object>() { e.TopicStatsDic }
                         });
                }
            }
        }

        #endregion

        #region IAPILogsViewWidget

        /// <summary>
        /// The first item's InstanceID serves as the node key for the whole batch, so the list must
        /// contain at least one item.
        /// </summary>
        public void OnAPILogsViewDetials(object sender, List<APIRuntimeLogItem> e)
        {
            if (!IsActive || !ConnectedIpAddresses.Contains(e[0].InstanceID))
            {
                return;
            }

            var logItems = new List<object>();
            foreach (var logItem in e)
            {
                // Each log item is flattened into a dictionary of strings. For example, parameters
                // key=a and ttl=5 become "key:a, ttl:5", and a null parameter collection gives
                // null.
                var serializedLog = new Dictionary<string, object>
            {
                { "ClientID", logItem.ClientID },
                { "TimeStamp", logItem.GeneratedTime.ToString() },
                { "ExecutionTime", logItem.ExecutionTime.TotalMilliseconds.ToString() },
                { "ServerNode", logItem.InstanceID },
                { "ClientNode", logItem.ClientNode },
                { "Method", logItem.MethodName },
                { "Parameters", logItem.RuntimeParameters != null ? string.Join(", ", logItem.RuntimeParameters.Keys.Cast<string>().Select(name => $"{name}:{logItem.RuntimeParameters[name]?.ToString()}").ToArray()) : null },
                { "Exception", logItem.ExceptionMessage }
            };
                logItems.Add(serializedLog);
            }

            lock (_dataBuffer)
            {
                if (_dataBuffer.ContainsKey(e[0].InstanceID))
                {
                    // Log items are appended, so a poll returns every batch received since the
                    // previous fetch.
                    _dataBuffer[e[0].InstanceID].Values.AddRange(logItems);
                }
                else
                {
                    _dataBuffer.Add(e[0].InstanceID,
                         new GraphEntry()
                         {
                             CounterName = "api-logging",
                             NodeIp = e[0].InstanceID,
                             // Start with a new list containing all serialized APILogItems
                             Values = new List<object>(logItems)
                         });
                }
            }
        }

        #endregion

        #region ICommunicationWidget

        /// <summary>
        /// Returns a snapshot copy and then empties the buffer. Resetting the poll time keeps
        /// IsActive true for another three minutes.
        /// </summary>
        public List<GraphEntry> GetStats()
        {
            lock (_dataBuffer)
            {
                if (_debuggingStats)
                {
                    Console.WriteLine($"StatsFetch {DebugCounter} + Values : {_dataBuffer.Count}");
                }
                List<GraphEntry> list = new List<GraphEntry>(_dataBuffer.Values);

                _dataBuffer.Clear();
                _lastPollTimestamp = DateTime.Now;
                return list;
            }
        }



        public void OnNodeJoinedHandler(string ipAddress)
        {
            // Adds the address only if it is absent, so repeated joins leave a single entry.
            lock (ConnectedIpAddresses)
            {
                if (!ConnectedIpAddresses.Contains(ipAddress))
                {
                    ConnectedIpAddresses.Add(ipAddress);
                }
            }
        }

        public void OnNodeLeftHandler(string ipAddress)
        {
            lock (ConnectedIpAddresses)
            {
                if (ConnectedIpAddresses.Contains(ipAddress))
                {
                    ConnectedIpAddresses.Remove(ipAddress);
                }

                if (ConnectedIpAddresses.Contains(ipAddress + " (replica)"))
                {
                    ConnectedIpAddresses.Remove(ipAddress + " (replica)");
                }
            }
        }
        public void NodeLeftHandler(object sender, NodeEventArgs args)
        {
        }

        public void NodeRemovedHandler(object sender, NodeEventArgs args)
        {
        }
        #endregion
        /// <summary>
        /// The widget needs no setup from the item configuration, so this method is empty.
        /// </summary>
        public void InitializeWidget(ItemConfig itemConfig)
        {
        }

        /// <summary>
        /// The widget holds nothing to release, so this method is empty.
        /// </summary>
        public void DisposeWidget()
        {
        }
    }
}
