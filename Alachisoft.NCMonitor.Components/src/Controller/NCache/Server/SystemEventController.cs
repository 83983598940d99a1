/*
 * Delivers system event-log entries from cluster server nodes to event-viewer widgets. The first
 * registered widget starts one SystemEventCollector polling task per running server node, and each
 * collector reports back through OnEventViewerStatsCollected, which forwards the entries to every
 * subscribed widget. Removing the last widget stops and discards every collector. Node join and
 * leave events add or remove one node's collector. The source list given to RegisterSources is
 * kept so that collectors created later receive it as well.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.SystemEvents;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
	public class SystemEventController : NCacheServerController
	{
		/// <summary>
		/// Last list passed to RegisterSources; null means none has been set, and new collectors
		/// then get no sources.
		/// </summary>
		protected string[] _registeredSources = null;
		protected object _synLock = new object();
		/// <summary>
		/// Collectors keyed by node IP string.
		/// </summary>
		protected Dictionary<string, SystemEventCollector> _dictToken = new Dictionary<string, SystemEventCollector>();

		private event EventViewerDetails _eventEventViewerDetails;
		protected EventViewerStatsCollected eventViewerStatsCollectedcallback;
		private event EventViewerDetails OnEventViewerDetails
		{
			add { _eventEventViewerDetails += value; }
			remove { _eventEventViewerDetails -= value; }
		}

		protected EventViewerDetails EventViewerDetails
		{
			get { return _eventEventViewerDetails; }
		}

		#region 	< Register/UnRegisterView >
		/// <summary>
		/// Only the first event-viewer widget starts collectors; later widgets join the existing
		/// event.
		/// </summary>
		public override void RegisterView(IWidget widget)
		{
			if (widget is IEventViewerWidget)
			{
				IEventViewerWidget eventWidget = (IEventViewerWidget)widget;
				if (_eventEventViewerDetails == null)
				{
					RegisterToken();
				}

				OnEventViewerDetails += eventWidget.OnEventViewerDetails;
			}
		}

		/// <summary>
		/// After the handler is removed, a null event means the last widget is gone, and every
		/// collector is torn down.
		/// </summary>
		public override void UnRegisterView(IWidget widget)
		{
			if (widget is IEventViewerWidget)
			{
				IEventViewerWidget eventWidget = (IEventViewerWidget)widget;
				OnEventViewerDetails -= eventWidget.OnEventViewerDetails;
				if (_eventEventViewerDetails == null)
				{
					UnRegisterToken();
				}
			}
		}
		#endregion

		#region < RegisterToken & CreateTask >


		protected virtual void RegisterToken()
		{
			lock (_synLock)
			{
				RegisterNodeHandler();

				eventViewerStatsCollectedcallback = new EventViewerStatsCollected(OnEventViewerStatsCollected);

				foreach (ServerNode node in serverNodes)
				{
					CreateTask(node);
				}
			}
		}

		/// <summary>
		/// Returns early when the IP already has a collector, so a repeated join does not start a
		/// second poller. C# locks are re-entrant, so the nested lock taken when RegisterToken or
		/// OnNodeJoinedHandler calls this does not block.
		/// </summary>
		protected virtual void CreateTask(ServerNode serverNode)
		{
			lock (_synLock)
			{
				if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
				{

					return;
				}

				SystemEventCollector collector;

				string ip = serverNode.Address.IpAddress.ToString();
				ip = ip.ToLower();
				collector = new SystemEventCollector(serverNode, ClusterManager.Instance);
				// RemovePollingTask later finds and stops the collector by this id.
				collector.TaskId = "SystemEventCollector" + ip;
				collector.OnEventViewerStatsUpdateEvent += eventViewerStatsCollectedcallback;
				ClusterManager.Instance.PollingManager.AddPollingTask(collector);
				_dictToken.Add(ip, collector);

				if (_registeredSources != null)
				{
					collector.RegisterSources(_registeredSources);
				}
			}
		}

		/// <summary>
		/// Each collector is detached from the callback, its sources are unregistered and its
		/// polling task is removed, and then the dictionary is emptied. Node events are unhooked
		/// first, so a join cannot add a collector after the dictionary has been cleared.
		/// </summary>
		protected virtual void UnRegisterToken()
		{
			lock (_synLock)
			{
				UnRegisterNodeHandler();
				foreach (SystemEventCollector collector in _dictToken.Values)
				{
					collector.OnEventViewerStatsUpdateEvent -= eventViewerStatsCollectedcallback;
					collector.UnRegisterSources();
					ClusterManager.Instance.PollingManager.RemovePollingTask(collector.TaskId);
				}
				_dictToken.Clear();
				eventViewerStatsCollectedcallback = null;
			}
		}
		#endregion

		#region 	< Raise Event >
		/// <summary>
		/// Does nothing when no widget is subscribed or the list is null; otherwise the entries are
		/// forwarded with the node's IP, under the lock.
		/// </summary>
		public virtual void OnEventViewerStatsCollected(ServerNode node, List<EventViewerEvent> eventStats)
		{
			if (_eventEventViewerDetails == null)
				return;
			if (eventStats == null)
				return;

			// Prepare Event Argument
			lock (_synLock)
			{
				EventViewerEventArgs eventArgs = new EventViewerEventArgs();
				eventArgs.Node = node.Address.IpAddress.ToString();
				eventArgs.EventDetails = eventStats;
				_eventEventViewerDetails?.Invoke(this, eventArgs);
			}
		}

		/// <summary>
		/// Stores the list and applies it to every existing collector; collectors created later
		/// pick it up in CreateTask.
		/// </summary>
		public void RegisterSources(string[] sources)
		{
			lock (_synLock)
			{
				_registeredSources = sources;
				foreach (SystemEventCollector collector in _dictToken.Values)
				{
					collector.RegisterSources(sources);
				}
			}
		}

		#endregion

		#region < Node Fail-Over and Fail-Back>

		protected override void OnNodeJoinedHandler(string cluster, Node node)
		{
			lock (_synLock)
			{
				ServerNode serverNode = (ServerNode)node;
				CreateTask(serverNode);
			}
		}


		/// <summary>
		/// The collector is marked Disposed, detached, has its sources unregistered, is removed
		/// from polling and is dropped from the dictionary. An IP with no collector is ignored.
		/// </summary>
		protected override void OnNodeLeftHandler(string cluster, Node node)
		{
			lock (_synLock)
			{
				ServerNode serverNode = (ServerNode)node;

				SystemEventCollector collector;

				if (_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out collector))
				{
					collector.OnEventViewerStatsUpdateEvent -= eventViewerStatsCollectedcallback;
					collector.Disposed = true;
					collector.UnRegisterSources();
					ClusterManager.Instance.PollingManager.RemovePollingTask(collector.TaskId);
					_dictToken.Remove(serverNode.Address.IpAddress.ToString());
				}
			}
		}

		#endregion
	}
}
