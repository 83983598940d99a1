/*
 * Collects per-node counter values pushed in from graphs and writes them once per second through
 * one CSV stats logger per node. OnLogStatistics stores the latest value of each counter in a
 * per-node dictionary. A one-second timer starts a thread that logs each node's dictionary and
 * then resets its counters to 0. Initialize must run first to create the loggers and seed zeroed
 * counters. Logging then starts at once through Start() or on a schedule through Start(start, end,
 * widget), whose end timer calls Stop.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Ookii.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Alachisoft.NCMonitor.Components.Model.StatsLogging
{
    class LogManager
    {

        #region Local Variable(s)

        /// <summary>
        /// There is one logger per node name. Replica nodes carry a -replica suffix so they log
        /// separately from the primary at the same address.
        /// </summary>
        private Dictionary<string, IStatsLogger> _loggers = new Dictionary<string, IStatsLogger>();
        // (Key = Node,
        // Value = Counters mapped with values )
        private Dictionary<string, Dictionary<string, double>> _nodeCounterHashTable =
            new Dictionary<string, Dictionary<string, double>>();
        private bool _isRunning;
        private bool _isScheduledLogging;
        /// <summary>
        /// This value is stored and exposed but not read by the logging code; the cadence comes
        /// from the fixed 1000 ms timer in StartLogging.
        /// </summary>
        private int _logInterval;

        /// <summary>
        /// This timer fires each second while logging runs, and each tick spawns a Run thread.
        /// </summary>
        Timer tim;
        System.Threading.Timer _endLoggingTimer;
        System.Threading.Timer _startLoggingTimer;
        System.Threading.Thread _loggingThread;

        ReportViewWidgetFormBase _reportViewWidget;

        /// <summary>
        /// Holds the counters chosen at Initialize. Their Name values seed and reset every node's
        /// dictionary, and AddNode builds new loggers from them.
        /// </summary>
        List<ItemConfig> counterInfoList = new List<ItemConfig>();

        #endregion


        #region Events

        protected event Components.Delegates.LogStarted _eventLogStarted;
        protected event Components.Delegates.LogEnded _eventLogEnded;

        #endregion

        #region Constructor

        public LogManager(object settings)
        {        }

        #endregion

        #region Properties

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        public int LogInterval
        {
            get { return _logInterval; }
            set { _logInterval = value; }
        }

        public bool IsScheduledLogging
        {
            get { return _isScheduledLogging; }
            set { _isScheduledLogging = value; }
        }

        #endregion

        #region Public Method(s)

        public void Initialize(string cacheId, List<Node> nodes, List<ItemConfig> counters, string instanceName, ReportViewWidgetFormBase reportWidget)
        {
            counterInfoList = counters;
            // Each node gets a new logger. If a logger already exists under that name, the new one
            // is initialized but not stored.
            foreach (Node node in nodes)
            {
                IStatsLogger statsLogger = new CSVStatsLogger();
                string nodeName = node.Address.IpAddress.ToString();
                if ((node is ServerNode) && ((ServerNode)node).IsReplica == true)
                    nodeName = nodeName + "-replica";

                // This local list hides the field of the same name; ClearValue below uses the
                // field.
                List<CounterInfo> counterInfoList = new List<CounterInfo>();

                foreach (ItemConfig counter in counters)
                {
                    CounterInfo counterInfo = new CounterInfo();
                    counterInfo.CounterName = counter.Title;
                    counterInfo.Node = nodeName;
                    counterInfo.Instance = instanceName;

                    if (!counterInfoList.Contains(counterInfo))
                        counterInfoList.Add(counterInfo);
                }

                statsLogger.Initialize(cacheId, counterInfoList, reportWidget);

                if (!_loggers.ContainsKey(nodeName))
                {
                    // _dicLock guards additions to and removals from _loggers, while lockThis
                    // guards the value map.
                    lock (_dicLock)
                    {
                        _loggers.Add(nodeName, statsLogger);
                    }
                }

                // Seeds a 0 for every selected counter, so the node has a full row before any
                // value arrives.
                ClearValue(nodeName, this.counterInfoList);
            }
        }

        public void Start()
        {
            this.StartLogging();
        }

        public void Start(DateTime startDateTime, DateTime endDateTime, IWidget widget)
        {
            if (widget is ReportViewWidgetFormBase)
            {
                _reportViewWidget = (ReportViewWidgetFormBase)widget;

                _eventLogEnded += _reportViewWidget.OnLogEnded;
                _eventLogStarted += _reportViewWidget.OnLogStarted;
                // Math.Max clamps a start time already in the past to 0, so logging begins at
                // once. A period of 0 makes each timer fire only once.
                _startLoggingTimer = new System.Threading.Timer(StartLoggingCallBack, null, Math.Max(0L, Convert.ToInt64((startDateTime - DateTime.Now).TotalMilliseconds)), 0);
                _endLoggingTimer = new System.Threading.Timer(EndLoggingCallBack, null, Convert.ToInt64((endDateTime - DateTime.Now).TotalMilliseconds), 0);
                _isScheduledLogging = true;
            }
        }

        public void Stop(IWidget widget)
        {
            if (_startLoggingTimer != null)
                _startLoggingTimer.Dispose();
            if (_endLoggingTimer != null)
                _endLoggingTimer.Dispose();

            if (tim != null)
                tim.Stop();

            if (_loggingThread != null)
            {
                // Run catches ThreadInterruptedException, so an interrupted pass ends quietly.
                _loggingThread.Interrupt();
                _loggingThread = null;
            }

            foreach (KeyValuePair<string, IStatsLogger> kv in _loggers)
            {
                // Only loggers that Run has started are disposed, and they stay in the map.
                if (kv.Value.IsStarted)
                    kv.Value.Dispose();
            }

            _isRunning = false;
            _isScheduledLogging = false;
            // EndLoggingCallBack passes null, so the scheduled end raises the log-ended event;
            // calls that pass a widget do not raise it.
            if (widget == null)
                _eventLogEnded(this);
        }

        public void OnLogStatistics(GraphEventArgs stats)
        {
            // Values are keyed by the node and counter names carried in the graph event.
            AddValue(stats.Node, stats.Counter, stats.Value);
        }

        public void OnNodeAdded(string cacheId, string node, ReportViewWidgetFormBase reportWidget)
        {
            this.AddNode(cacheId, node, reportWidget);
        }

        public void OnNodeRemoved(Node node, bool isReplicaNode)
        {
            string nodeName = node.Address.IpAddress.ToString();
            // Adds the same -replica suffix as Initialize, so the key matches the stored logger.
            if (isReplicaNode)
                nodeName += "-replica";

            this.RemoveNode(nodeName);
        }

        #endregion

        #region Private Method(s)

        private void StartLogging()
        {
            if (_startLoggingTimer != null)
                _startLoggingTimer.Dispose();

            // Any earlier timer is stopped and disposed first, so repeated starts do not stack
            // timers.
            if (tim != null)
            {
                tim.Stop();
                tim.Dispose();
            }

            // Elapsed fires every 1000 ms on a pool thread, and each tick starts one Run pass.
            tim = new Timer(1000);
            tim.Enabled = true;
            tim.Elapsed += new ElapsedEventHandler(StartTimer);
            tim.Start();

        }

        private void EndLoggingCallBack(object stateInfo)
        {
            this.Stop(null);
        }

        private void StartLoggingCallBack(object stateInfo)
        {
            this.StartLogging();
        }

        private void StartTimer(object obj, ElapsedEventArgs e)
        {
            // A pass from the previous tick that is still running is interrupted before the next
            // one starts.
            if (_loggingThread != null)
                _loggingThread.Interrupt();

            _loggingThread = new System.Threading.Thread(this.Run);
            _loggingThread.IsBackground = true;
            _loggingThread.Name = "LogManager.Run";
            _loggingThread.Start();

            // This is set on the first tick rather than when Start is called, so IsRunning stays
            // false for up to a second.
            _isRunning = true;
        }

        private void Run()
        {
            try
            {
                List<string> nodes;
                lock (lockThis)
                {
                    // Taking a snapshot of the keys lets nodes be added or removed while this pass
                    // iterates.
                    nodes = _nodeCounterHashTable.Keys.ToList();
                }

                foreach (string node in nodes)
                {
                    if (_loggers.ContainsKey(node))
                    {
                        var statsLogger = _loggers[node];
                        // Loggers are started on the first pass that finds their node.
                        if (!statsLogger.IsStarted)
                        {
                            statsLogger.Start();
                        }

                        // The live dictionary is handed to the logger and then zeroed. For
                        // example, a node that reported Fetches/sec as 42 this second logs 42,
                        // then logs 0 the next second unless a new value arrives.
                        statsLogger.LogStats(DateTime.Now, GetCountersHashtable(node), node);
                        ClearValue(node, counterInfoList);
                    }
                }
                // On scheduled runs the log-started event is raised after every pass, not only the
                // first.
                if (_isScheduledLogging)
                    _eventLogStarted(this);
            }
            catch (System.Threading.ThreadInterruptedException)
            {
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }

        }

        private void AddValue(string nodeName, string key, double value)
        {
            lock (lockThis)
            {
                Dictionary<string, Double> dic;
                // The node's dictionary is created on demand, so a node not seen at Initialize
                // still gets values, but without a logger Run never writes them.
                if (!_nodeCounterHashTable.TryGetValue(nodeName, out dic))
                {
                    dic = new Dictionary<string, Double>();
                    _nodeCounterHashTable[nodeName] = dic;
                }

                lock (dic)
                {
                    // Values are overwritten, so only the latest one within a logging interval
                    // survives.
                    if (dic.ContainsKey(key))
                    {
                        dic[key] = value;
                    }
                    else
                    {
                        dic.Add(key, value);
                    }
                }
            }
        }

        private List<string> GetCountersName(string nodeName)
        {
            List<string> CoutnersName = new List<string>();

            lock (lockThis)
            {
                Dictionary<string, Double> dic;
                // As with the other readers, an unknown node gets an empty dictionary added as a
                // side effect.
                if (!_nodeCounterHashTable.TryGetValue(nodeName, out dic))
                {
                    dic = new Dictionary<string, Double>();
                    _nodeCounterHashTable[nodeName] = dic;
                }

                lock (dic)
                {
                    CoutnersName.AddRange(dic.Keys);
                }

            }
            return CoutnersName;
        }

        private Dictionary<string, Double> GetCountersHashtable(string nodeName)
        {
            Dictionary<string, Double> dic;

            lock (lockThis)
            {
                if (!_nodeCounterHashTable.TryGetValue(nodeName, out dic))
                {
                    dic = new Dictionary<string, Double>();
                    _nodeCounterHashTable[nodeName] = dic;
                }
            }

            // Returns the stored dictionary itself rather than a copy, so the logger reads it
            // without the per-dictionary lock that AddValue takes.
            return dic;

        }

        private void ClearValue(string node, List<ItemConfig> counters)
        {
            foreach (ItemConfig counter in counters)
                Clear(node, counter.Name);
        }

        private void Clear(string node, string counterName)
        {
            lock (lockThis)
            {
                Dictionary<string, Double> dic;

                if (!_nodeCounterHashTable.TryGetValue(node, out dic))
                {
                    dic = new Dictionary<string, Double>();
                    _nodeCounterHashTable[node] = dic;
                }

                lock (dic)
                {
                    if (dic.ContainsKey(counterName))
                    {
                        // Missing keys are created, so every selected counter appears with 0 even
                        // if it was never reported.
                        dic[counterName] = 0;
                    }
                    else
                    {
                        dic.Add(counterName, 0);
                    }

                }

            }
        }

        private void RemoveNode(string node)
        {
            try
            {
                lock (_dicLock)
                {
                    if (_loggers.ContainsKey(node))
                    {
                        // The node's logger is disposed before it is removed, and the node's
                        // values are dropped so Run stops visiting it.
                        _loggers[node].Dispose();
                        _loggers.Remove(node);
                    }
                }

                lock (lockThis)
                {
                    _nodeCounterHashTable.Remove(node);
                }
            }

            catch (Exception e)
            {
                ErrorLogger.WriteToLog(e);
            }
        }


        private object lockThis = new object();
        private object _dicLock = new object();
        private void AddNode(string cacheId, string node, ReportViewWidgetFormBase reportWidget)
        {
            // Gives the new node the counter names of the first stored node, each at 0, so its
            // rows line up with the existing ones.
            if (_nodeCounterHashTable.Count > 0)
            {
                string key = null;
                lock (lockThis)
                {
                    key = _nodeCounterHashTable.Keys.First();
                }

                var list = GetCountersName(key);

                foreach (string countername in list)
                {
                    AddValue(node, countername, 0);
                }
            }
            // Unlike Initialize, this uses the node name as given, with no -replica suffix, and
            // takes counter names from ItemConfig.Name rather than Title.
            if (!_loggers.ContainsKey(node))
            {
                IStatsLogger statsLogger = new CSVStatsLogger();
                List<CounterInfo> counterInfoList = new List<CounterInfo>();

                foreach (ItemConfig counter in this.counterInfoList)
                {
                    CounterInfo counterInfo = new CounterInfo();
                    counterInfo.CounterName = counter.Name;
                    counterInfo.Node = node;

                    if (!counterInfoList.Contains(counterInfo))
                        counterInfoList.Add(counterInfo);
                }

                statsLogger.Initialize(cacheId, counterInfoList, reportWidget);
                if (!_loggers.ContainsKey(node))
                {
                    lock (_dicLock)
                        _loggers.Add(node, statsLogger);
                }
            }
        }
        #endregion
    }
}
