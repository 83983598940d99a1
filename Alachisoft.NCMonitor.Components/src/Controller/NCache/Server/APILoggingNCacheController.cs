/*
 * Streams API runtime log items from cache servers to registered log-viewer widgets. The first
 * widget to register subscribes this controller to node events and creates the collector callback.
 * StartLogging then builds or reuses one APILogsCollector per non-replica server, keyed by
 * lower-cased IP and added to the cluster polling manager. Each batch a collector reports passes
 * through OnAPILogDataCollected to the widgets. A shared widget count decides when StopTask really
 * stops a collector, and RemoveToken tears everything down once the last widget leaves.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Util.APILogging;
using Alachisoft.NCMonitor.Components.View.Widget;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server;

public class APILoggingNCacheController : NCacheServerController
{
	/// <summary>
	/// UnRegisterView sets this to true; nothing in this class sets it back.
	/// </summary>
	public bool _unregisterVIew;

	/// <summary>
	/// CreateTask subscribes each collector with whatever this holds, so RegisterToken has to set
	/// it before logging starts.
	/// </summary>
	protected APILogDataCollected apiLogdataCollectedCallBack;

	protected Dictionary<string, APILogsCollector> _dictToken = new Dictionary<string, APILogsCollector>();

	protected object _synLock = new object();

	/// <summary>
	/// Static, so every instance of this controller and its subclasses shares one count. CreateTask
	/// sets it to 1 for a new collector and adds one when it reuses a collector; StopTask and
	/// UnRegisterView each take one away.
	/// </summary>
	protected static int _widgetCount;

	private ServerNode _node;

	private string _version;

	protected virtual event APIViewerDetails _apiViwerDetails;

	protected virtual event APIViewerDetails OnAPILogsDetails
	{
		add
		{
			_apiViwerDetails += value;
		}
		remove
		{
			_apiViwerDetails -= value;
		}
	}

	public string AssemblyVersion
	{
		get
		{
			return _version;
		}
		set
		{
			_version = value;
		}
	}

	public int WidgetCount => _widgetCount;

	public virtual void OnAPILogDataCollected(ServerNode node, List<APIRuntimeLogItem> apiStats)
	{
		// Forwarding happens only while no dispose is under way, at least one widget listens and
		// the batch is not null.
		if (!(DisposeOnWindows.Dispose) && _apiViwerDetails != null && apiStats != null)
		{
			if (_apiViwerDetails != null)
			{
				_apiViwerDetails(this, apiStats);
			}
		}
	}

	public virtual void RegisterToken()
	{
		lock (_synLock)
		{
			base.RegisterNodeHandler();
			// StartLogging and StopLogging enumerate serverNodes, so the base Initialize is called
			// to load the node list when it is still null.
			if (serverNodes == null)
			{
				base.Initialize((IControllerArgument[])null);
			}
			if (_apiViwerDetails == null)
			{
				apiLogdataCollectedCallBack = OnAPILogDataCollected;
			}
		}
	}

	public override void RegisterView(IWidget widget)
	{
		if (widget is IAPILogsViewWidget)
		{
			IAPILogsViewWidget apiLogsWidget = (IAPILogsViewWidget)widget;
			// Only the first widget triggers RegisterToken; later widgets just join the event.
			// Registering a view does not start any collector, so StartLogging has to be called
			// for data to flow.
			if (_apiViwerDetails == null)
			{
				RegisterToken();
			}
			OnAPILogsDetails += apiLogsWidget.OnAPILogsViewDetials;
		}
	}

	public virtual void RemoveToken()
	{
		lock (_synLock)
		{
			base.UnRegisterNodeHandler();
			if (serverNodes == null)
			{
				base.Initialize((IControllerArgument[])null);
			}
			// StopLogging runs first, while the callback is still set, so StopTask can detach it.
			// The loop then disposes every collector left in the map and drops its polling task
			// before the map and the callback are cleared.
			StopLogging();
			foreach (APILogsCollector value in _dictToken.Values)
			{
				value.OnAPILogDataCollected -= apiLogdataCollectedCallBack;
				value.Disposed = true;
				ClusterManager.Instance.PollingManager.RemovePollingTask(value.TaskId);
			}
			_dictToken.Clear();
			apiLogdataCollectedCallBack = null;
		}
	}

	public void StartLogging()
	{
		foreach (ServerNode serverNode in serverNodes)
		{
			// Replica nodes get no collector, so one collector runs per non-replica server.
			if (!serverNode.IsReplica)
			{
				CreateTask(serverNode);
			}
		}
	}

	public void StopLogging()
	{
		foreach (ServerNode serverNode in serverNodes)
		{
			if (!serverNode.IsReplica)
			{
				StopTask(serverNode);
			}
		}
	}

	public virtual void UnRegisterToken()
	{
		lock (_synLock)
		{
			base.UnRegisterNodeHandler();
			if (serverNodes == null)
			{
				base.Initialize((IControllerArgument[])null);
			}
			foreach (ServerNode serverNode in serverNodes)
			{
				RemoveToken();
			}
		}
	}

	public override void UnRegisterView(IWidget widget)
	{
		if (widget is IAPILogsViewWidget)
		{
			IAPILogsViewWidget apiLogsWidget = (IAPILogsViewWidget)widget;
			OnAPILogsDetails -= apiLogsWidget.OnAPILogsViewDetials;
			// The teardown below runs only after the last widget has left the event.
			_unregisterVIew = true;
			_widgetCount--;
			if (_apiViwerDetails == null)
			{
				RemoveToken();
			}
		}
	}

	protected virtual void CreateTask(ServerNode serverNode)
	{
		if (_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out var existing))
		{
			// Removing and then adding the callback keeps it attached exactly once, however often
			// a node is started. The polling task is removed and added again and the shared count
			// grows by one, for example from 1 to 2.
			existing.OnAPILogDataCollected -= apiLogdataCollectedCallBack;
			existing.OnAPILogDataCollected += apiLogdataCollectedCallBack;
			RemovePollingTask(existing.TaskId);
			ClusterManager.Instance.PollingManager.AddPollingTask(existing);
			_widgetCount++;
			return;
		}
		string text = serverNode.Address.IpAddress.ToString();
		// The map key is the lower-cased IP text, and the task id is that text with
		// "APILogsCollector" in front, so each server gets its own polling task.
		text = text.ToLower();
		APILogsCollector aPILogsCollector = new APILogsCollector(serverNode, ClusterManager.Instance.Name, AssemblyVersion);
		aPILogsCollector.OnAPILogDataCollected += apiLogdataCollectedCallBack;
		aPILogsCollector.TaskId = "APILogsCollector" + text;
		if (_dictToken != null && !_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
		{
			lock (_synLock)
			{
				_dictToken.Add(text, aPILogsCollector);
			}
			// A newly created collector resets the shared count to 1 before it starts logging.
			_widgetCount = 1;
			aPILogsCollector.StartLogging();
		}
		ClusterManager.Instance.PollingManager.AddPollingTask(aPILogsCollector);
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
		}
	}

	protected virtual void StopTask(ServerNode serverNode)
	{
		// The count drops before the lookup, so it falls even for a node that has no collector.
		// With a count of 2 the collector is only detached from polling and stays in the map for
		// reuse. With a count of 1 the count reaches 0, so the collector stops logging and leaves
		// the map.
		_widgetCount--;
		if (!_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out var value))
		{
			return;
		}
		value.OnAPILogDataCollected -= apiLogdataCollectedCallBack;
		RemovePollingTask(value.TaskId);
		if (_widgetCount <= 0)
		{
			value.StopLogging();
			lock (_synLock)
			{
				_dictToken.Remove(serverNode.Address.IpAddress.ToString());
			}
		}
	}

	protected virtual void RemovePollingTask(string taskId)
	{
		ClusterManager.Instance.PollingManager.RemovePollingTask(taskId);
	}
}
