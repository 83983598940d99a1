/*
 * Declares the delegate signatures that carry collected monitoring data from polling tasks to
 * controllers and from controllers to widgets. The list-specific group hands a whole batch of
 * stats from one server node to its handler. The widget groups follow the sender-and-event-args
 * pattern, and some of them also carry an ItemConfig. The connection delegates receive a cluster
 * name and a node.
 */
using System;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    /// <summary>
    /// This delegate is triggered when Cache Satistics stats is collected
    /// </summary>
    public delegate void CacheStatsCollectedDelegate(ServerNode node, CacheNodeStatistics stats);

    #region / --- List specific Delegations (used by print report) --- /

    public delegate void NodeAddedToCluster(string cluster, Node node);

    public delegate void CacheStatsCollected(ServerNode node, List<CacheNodeStatistics> cacheStats);
    public delegate void ClientStatsCollected(ServerNode node, List<ClientNode> clientStats);
    public delegate void EventViewerStatsCollected(ServerNode node, List<EventViewerEvent> eventStats);
    public delegate void ClientProcessStatsCollected(ServerNode node, List<ClientProcessStats> clientProcessStats);
    /// <summary>
    /// The CPU load is passed as a single double for the node.
    /// </summary>
    public delegate void CPUStatsCollected(ServerNode node, double cpuPercentageUsage);
    /// <summary>
    /// Carries the name of the machine where the failure happened together with the exception it
    /// raised.
    /// </summary>
    public delegate void ErrorMessage(string machine, Exception exception);
    public delegate void APILogDataCollected(ServerNode node, List<APIRuntimeLogItem> apiLogs);
    #endregion

    #region / --- Cluster Widget events --- /

    /// <summary>
    /// Same as DrawPoint but also carries the ItemConfig, so the handler knows which configured
    /// item the point belongs to.
    /// </summary>
    public delegate void DrawPointCorrelator(object sender, GraphEventArgs args, DOM.View.ItemConfig itemConfig);
    public delegate void ConfiguredServerStatsCollected(ServerNode node, List<Node> serverStats);
    public delegate void ClusterHealthStatsCollected(ClusterHealthEventArgs args);

    #endregion


    #region / --- NCache Widgets Events --- /

    public delegate void DrawPoint(object sender, GraphEventArgs args);
    public delegate void DrawCacheSize(object sender, CacheSizeEventArgs args);
    public delegate void DrawCacheSizeCorrelator(object sender, CacheSizeEventArgs args, DOM.View.ItemConfig itemConfig);

    public delegate void ClusterHealthDetails(object sender, ClusterHealthEventArgs args);
    public delegate void ClientProcessStatsDetails(object sender, ClientProcessStatsEventArgs args);
    public delegate void EventViewerDetails(object sender, EventViewerEventArgs args);
    /// <summary>
    /// Unlike the other widget delegates, this one passes the raw list of log items and not an
    /// event-args object.
    /// </summary>
    public delegate void APIViewerDetails(object sender, List<APIRuntimeLogItem> args);

    #endregion


    #region / --- Connection methods --- /

    /// <summary>
    /// NCacheClientController builds instances of both of these and attaches them to
    /// ClusterManager's client connect and disconnect events.
    /// </summary>
    public delegate void ClientConnected(string cluster, Node client);
    public delegate void ClientDisconnected(string cluster, Node client);

    #endregion

    public delegate void LogStarted(object sender);
    public delegate void LogEnded(object sender);
}
