/*
 * Turns perfmon samples for the configured counters on each server node into index-size points in
 * MB for subscribed widgets. The first widget to register triggers RegisterToken, which subscribes
 * to node join and leave and registers one correlator token per counter and node; the last widget
 * to unregister releases every token and drops the callback. Each sample reaches
 * OnPerfmonStatsCollected, which builds GraphEventArgs and raises the draw event. Node joins add
 * tokens for the new node, and node leaves remove that node's plain tokens. _synLock serializes
 * changes to the token map with sample delivery.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
	/// <summary>
	/// Same registration lifecycle as LineGraphController, but feeds index-size widgets and reports
	/// values in MB.
	/// </summary>
	public class LuceneIndexSizeGraphController : NCacheServerController
	{
		/// <summary>
		/// Static and shared by all instances. When a sample's counter name equals it, the instance
		/// that received the sample gets _debuggingStats set, and nothing here clears it again.
		/// </summary>
		public static string DebugCounter = null;
		public bool _debuggingStats = false;
		protected PerfStatsCollected perfmonStatsCollectedcallback;
		protected bool _ifStatsSourceIp = false;
		/// <summary>
		/// Taken by RegisterToken, UnRegisterToken, both node handlers and sample delivery, so the
		/// token map and the callback never change while a point is being raised.
		/// </summary>
		protected object _synLock = new object();
		/// <summary>
		/// Perfmon Registeration Token
		/// </summary>
		protected Dictionary<string, CommonStatsCorrelator.RegisterationToken> _dictToken = new Dictionary<string, CommonStatsCorrelator.RegisterationToken>();

		/// <summary>
		/// Draw Point event handler
		/// </summary>
		protected virtual event DrawPoint _eventDrawPoint;
		protected virtual event WidgetNodeLeft _eventClusterNodeLeft;

		protected virtual event DrawPoint OnDrawPoint
		{
			add { _eventDrawPoint += value; }
			remove { _eventDrawPoint -= value; }
		}
		protected virtual DrawPoint EventDrawPoint
		{
			get { return _eventDrawPoint; }
		}

		protected event WidgetNodeLeft OnClusterNodeLeft
		{
			add { _eventClusterNodeLeft += value; }
			remove { _eventClusterNodeLeft -= value; }
		}
		protected WidgetNodeLeft EventWidgetNodeLeft
		{
			get { return _eventClusterNodeLeft; }

		}


		protected bool IfStatsSourceIP
		{
			get { return _ifStatsSourceIp; }
			set { _ifStatsSourceIp = value; }
		}

		public override void RegisterView(IWidget widget)
		{
			if (widget is ILuceneIndexSizeWidget)
			{
				ILuceneIndexSizeWidget luceneWidget = (ILuceneIndexSizeWidget)widget;
				// The null check must run before subscribing so that only the first widget
				// triggers RegisterToken; in the reverse order the event would already be non-null
				// and no tokens would be registered.
				if (_eventDrawPoint == null)
				{
					RegisterToken();
				}

				OnDrawPoint += luceneWidget.OnDrawIndexSize;

				if (luceneWidget.OnNodeLeft != null)
					OnClusterNodeLeft += luceneWidget.OnNodeLeft;
			}
			// Runs for every widget, including ones that are not index-size widgets, and refreshes
			// the flag from the correlator; every later GraphEventArgs copies it.
			_ifStatsSourceIp = CommonStatsCorrelator.Instance.IfSourceIP;
		}

		public override void UnRegisterView(IWidget widget)
		{
			if (widget is ILuceneIndexSizeWidget)
			{
				ILuceneIndexSizeWidget luceneWidget = (ILuceneIndexSizeWidget)widget;
				OnDrawPoint -= luceneWidget.OnDrawIndexSize;

				if (luceneWidget.OnNodeLeft != null)
					OnClusterNodeLeft -= luceneWidget.OnNodeLeft;
				// Checked after removal, so teardown happens only when no draw handler is left; a
				// handler that was subscribed twice needs two unregistrations.
				if (_eventDrawPoint == null)
				{
					UnRegisterToken();
				}
			}
		}

		#region < RegisterToken & CreateTask >


		/// <summary>
		/// Register token on perfmon stats
		/// </summary>
		protected virtual void RegisterToken()
		{
			lock (_synLock)
			{
				// Node handlers are subscribed under the same lock as the token loop, so a join
				// event cannot add tokens while the initial set is being built.
				RegisterNodeHandler();

				// Register token on Perfmonstats
				perfmonStatsCollectedcallback = new PerfStatsCollected(OnPerfmonStatsCollected);

				// Configured Counters - maintain token for each counter;
				// serialize in each task.
				foreach (ArgumentConfig argConfig in argumentConfig)
				{
					// Unlike the line-graph controller, only an empty string is replaced; a null
					// instance is passed through unchanged.
					if (argConfig.Instance == "")
					{
						argConfig.Instance = ClusterManager.Instance.Name;
					}
					// For each cluster create a task
					foreach (ServerNode node in serverNodes)
					{
						// Counters form the outer loop and nodes the inner one, so 2 counters and
						// 3 nodes give 6 tokens.
						CreateTask(node, argConfig);
					}
				}
			}
		}

		protected virtual void UnRegisterToken()
		{
			lock (_synLock)
			{
				UnRegisterNodeHandler();
				foreach (CommonStatsCorrelator.RegisterationToken token in _dictToken.Values)
				{
					CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, ClusterManager.Instance);
				}
				_dictToken.Clear();
				perfmonStatsCollectedcallback = null;
			}
		}

		protected virtual void CreateTask(ServerNode serverNode, ArgumentConfig argConfig)
		{

			CommonStatsCorrelator.RegisterationToken token;
			// The key is the counter name followed directly by the IP string, with no separator.
			// The first request for a key registers a plain token. A repeat request registers a
			// replica token only when the node is a replica; otherwise it does nothing.
			if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()))
			{
				if (serverNode.IsReplica == true)
				{
					ServerNode replicaNode = new ServerNode();
					replicaNode = serverNode;
					// replicaNode refers to the caller's node, so this renames that node and the
					// newly allocated ServerNode is dropped.
					replicaNode.Name = serverNode.Address.IpAddress.ToString() + "-replica";
					// Checks the key built from serverNode, which is the same object as
					// replicaNode, so the check and the Add below use the same key.
					if (!_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString() + "-replica"))
					{
						token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(replicaNode, argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, ClusterManager.Instance);
						_dictToken.Add(argConfig.Counter + replicaNode.Address.IpAddress.ToString() + "-replica", token);
					}
				}
			}
			else
			{
				token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, ClusterManager.Instance);
				_dictToken.Add(argConfig.Counter + serverNode.Address.IpAddress.ToString(), token);
			}
		}
		#endregion

		#region < OnPerfmonStatsCollected & DrawPoint >

		public virtual void OnPerfmonStatsCollected(Node node, PerformanceStatistics stats)
		{
			if (DebugCounter != null && stats.Name != null && string.Compare(stats.Name, DebugCounter) == 0)
			{
				_debuggingStats = true;
			}
			// Returns early when no widget listens, which skips building the arguments; the lock
			// is not taken on this path.
			if (_eventDrawPoint == null)
				return;


			// Prepare Event Argument
			lock (_synLock)
			{
				GraphEventArgs eventArgs = new GraphEventArgs();
				eventArgs.IfStatsSourceIP = _ifStatsSourceIp;
				// Uses the IP rather than the node Name, so a replica's samples carry the same
				// Node value as the primary's and only IsReplica tells them apart.
				eventArgs.Node = node.Address.IpAddress.ToString();
				eventArgs.Counter = stats.Name;
				// Converts bytes to MB as a float; for example, 5242880 / Defines.MB gives 5 when
				// MB is 1048576.
				eventArgs.Value = ((float)stats.Value / Defines.MB);
				ServerNode serverNode = node as ServerNode;
				if (serverNode != null)
				{
					if (serverNode.IsReplica == true)
					{
						eventArgs.IsReplica = true;

					}
				}
				// The handler is copied to a local so that a concurrent removal between the null
				// check and the call cannot cause a null invocation.
				var handler = _eventDrawPoint;
				if (handler != null)
					handler(this, eventArgs);

			}
		}

		protected void DrawPoint(GraphEventArgs args)
		{
			_eventDrawPoint?.Invoke(this, args);
		}
		#endregion

		#region < Node Fail-Over and Fail-Back>

		protected override void OnNodeJoinedHandler(string cluster, Node node)
		{
			// When no counters are configured, joins are ignored and no tokens are created.
			if (argumentConfig != null)
			{
				lock (_synLock)
				{
					ServerNode serverNode = (ServerNode)node;
					foreach (ArgumentConfig argConfig in argumentConfig)
					{
						CreateTask(serverNode, argConfig);
					}
				}
			}
		}


		protected override void OnNodeLeftHandler(string cluster, Node node)
		{
			// Replica nodes are skipped here in the same way as in the line-graph controller.
			lock (_synLock)
			{
				ServerNode serverNode = (ServerNode)node;
				if (serverNode.IsReplica)
					return;

				foreach (ArgumentConfig argConfig in argumentConfig)
				{
					CommonStatsCorrelator.RegisterationToken list;
					// TryGetValue alone decides here; the ContainsKey test before it gives the
					// same answer.
					if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()) && _dictToken.TryGetValue(argConfig.Counter + serverNode.Address.IpAddress.ToString(), out list))
					{
						CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(list, ClusterManager.Instance);
						_dictToken.Remove(argConfig.Counter + serverNode.Address.IpAddress.ToString());

						NodeEventArgs args = new NodeEventArgs();
						args.Node = serverNode;
						args.Counter = argConfig.Counter;

						if (_eventClusterNodeLeft != null)
						{
							// Raised once for each counter that held a token, so a node with 3
							// tracked counters produces 3 node-left events.
							_eventClusterNodeLeft(this, args);
						}
					}
				}
			}
		}

		protected void RaiseClusterNodeLeftEvent(NodeEventArgs args)
		{
			if (_eventClusterNodeLeft != null)
			{
				_eventClusterNodeLeft(this, args);
			}
		}
		#endregion

	}
}
