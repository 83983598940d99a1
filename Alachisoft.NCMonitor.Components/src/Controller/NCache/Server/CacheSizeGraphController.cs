/*
 * Feeds cache-size graph widgets with per-node data size and total cache size in megabytes. The
 * first registered widget makes RegisterToken subscribe to node events and build one
 * BasicCacheStatsCollector per server node, keyed by lower-cased IP and added to the cluster
 * polling manager. Each statistics batch a collector reports becomes a CacheSizeEventArgs for the
 * draw event. Nodes that join get a collector, and nodes that leave lose it and are announced to
 * widgets that supplied a node-left handler. When the last draw subscriber leaves, UnRegisterToken
 * detaches and drops every collector.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.CacheStats;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server;

public class CacheSizeGraphController : NCacheServerController
{
	protected CacheStatsCollected cacheStatsCollectedcallback;

	protected object _synLock = new object();

	protected Dictionary<string, BasicCacheStatsCollector> _dictToken = new Dictionary<string, BasicCacheStatsCollector>();

	private event DrawCacheSize _eventDrawCacheSize;

	private event DrawCacheSize OnDrawCacheSize
	{
		add
		{
			_eventDrawCacheSize += value;
		}
		remove
		{
			_eventDrawCacheSize -= value;
		}
	}

	/// <summary>
	/// Lets subclasses read the current draw subscribers, which is null when no widget is
	/// registered.
	/// </summary>
	protected DrawCacheSize EventDrawCacheSize => _eventDrawCacheSize;

	protected virtual event WidgetNodeLeft _eventClusterNodeLeft;

	private event WidgetNodeLeft OnClusterNodeLeft
	{
		add
		{
			_eventClusterNodeLeft += value;
		}
		remove
		{
			_eventClusterNodeLeft -= value;
		}
	}

	public override void RegisterView(IWidget widget)
	{
		if (widget is ICacheSizeWidget)
		{
			ICacheSizeWidget cacheSizeWidget = (ICacheSizeWidget)widget;
			// Collectors are created only for the first widget; later widgets reuse the running
			// collectors.
			if (_eventDrawCacheSize == null)
			{
				RegisterToken();
			}
			OnDrawCacheSize += cacheSizeWidget.OnDrawCacheSize;
			// A widget's node-left handler is optional and is added only when supplied.
			if (cacheSizeWidget.OnNodeLeft != null)
			{
				OnClusterNodeLeft += cacheSizeWidget.OnNodeLeft;
			}
		}
	}

	public override void UnRegisterView(IWidget widget)
	{
		if (widget is ICacheSizeWidget)
		{
			ICacheSizeWidget cacheSizeWidget = (ICacheSizeWidget)widget;
			OnDrawCacheSize -= cacheSizeWidget.OnDrawCacheSize;
			// Once the last draw handler is gone the event field is null, and all collectors are
			// torn down.
			if (_eventDrawCacheSize == null)
			{
				UnRegisterToken();
			}
			if (cacheSizeWidget.OnNodeLeft != null)
			{
				OnClusterNodeLeft -= cacheSizeWidget.OnNodeLeft;
			}
		}
	}

	protected virtual void RegisterToken()
	{
		lock (_synLock)
		{
			base.RegisterNodeHandler();
			// The callback is set before the loop because CreateTask subscribes each new collector
			// with it.
			cacheStatsCollectedcallback = OnCacheStatsCollected;
			foreach (ServerNode serverNode in serverNodes)
			{
				CreateTask(serverNode);
			}
		}
	}

	protected virtual void UnRegisterToken()
	{
		lock (_synLock)
		{
			base.UnRegisterNodeHandler();
			foreach (BasicCacheStatsCollector value in _dictToken.Values)
			{
				value.OnCacheStatsUpdateEvent -= cacheStatsCollectedcallback;
				ClusterManager.Instance.PollingManager.RemovePollingTask(value.TaskId);
			}
			_dictToken.Clear();
			cacheStatsCollectedcallback = null;
		}
	}

	public virtual void OnCacheStatsCollected(ServerNode node, List<CacheNodeStatistics> cacheNodeStatistics)
	{
		// Batches are dropped without taking the lock when no widget draws or the batch is null.
		if (_eventDrawCacheSize == null || cacheNodeStatistics == null)
		{
			return;
		}
		lock (_synLock)
		{
			// Node, CacheSize and TotalCacheSize are parallel lists, so index i of each describes
			// the same node.
			CacheSizeEventArgs cacheSizeEventArgs = new CacheSizeEventArgs();
			foreach (CacheNodeStatistics cacheNodeStatistic in cacheNodeStatistics)
			{
				cacheSizeEventArgs.Node.Add(cacheNodeStatistic.Node);
				// DataSize is divided by Defines.MB as floats, so a DataSize of 2.5 times
				// Defines.MB plots as 2.5.
				cacheSizeEventArgs.CacheSize.Add((float)cacheNodeStatistic.DataSize / (float)Defines.MB);
				cacheSizeEventArgs.TotalCacheSize.Add((float)(cacheNodeStatistic.TotalCacheSize / Defines.MB));
			}
			cacheSizeEventArgs.IfSourceIP = CommonStatsCorrelator.Instance.IfSourceIP;
			// Handlers run while _synLock is held, so node joins, node leaves and token changes
			// wait until drawing returns.
			_eventDrawCacheSize?.Invoke(this, cacheSizeEventArgs);
		}
	}

	protected virtual void CreateTask(ServerNode serverNode)
	{
		// Servers that already have a collector get no second one.
		if (!_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
		{
			string text = serverNode.Address.IpAddress.ToString();
			text = text.ToLower();
			BasicCacheStatsCollector basicCacheStatsCollector = new BasicCacheStatsCollector(serverNode, ClusterManager.Instance);
			basicCacheStatsCollector.TaskId = "BasicCacheStatsCollector" + text;
			basicCacheStatsCollector.OnCacheStatsUpdateEvent += cacheStatsCollectedcallback;
			ClusterManager.Instance.PollingManager.AddPollingTask(basicCacheStatsCollector);
			_dictToken.Add(text, basicCacheStatsCollector);
		}
	}

	protected override void OnNodeJoinedHandler(string cluster, Node node)
	{
		lock (_synLock)
		{
			ServerNode serverNode = (ServerNode)node;
			CreateTask(serverNode);
		}
	}

	protected override void OnNodeLeftHandler(string cluster, Node node)
	{
		lock (_synLock)
		{
			ServerNode serverNode = (ServerNode)node;
			if (_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out var value))
			{
				value.OnCacheStatsUpdateEvent -= cacheStatsCollectedcallback;
				// The collector is marked disposed and taken off polling before it leaves the map,
				// so it stops reporting to this controller.
				value.Disposed = true;
				ClusterManager.Instance.PollingManager.RemovePollingTask(value.TaskId);
				_dictToken.Remove(serverNode.Address.IpAddress.ToString());
			}
			// Widgets hear of the departed node even when no collector was found for it.
			NodeEventArgs nodeEventArgs = new NodeEventArgs();
			nodeEventArgs.Node = serverNode;
			if (_eventClusterNodeLeft != null)
			{
				_eventClusterNodeLeft(this, nodeEventArgs);
			}
		}
	}
}
