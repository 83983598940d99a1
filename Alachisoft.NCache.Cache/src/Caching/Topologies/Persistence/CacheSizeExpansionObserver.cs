/*
 * Grows the per-node cache size across the cluster when a member leaves, and rolls the growth back
 * once enough members are back. Only the coordinator decides: OnMemberLeft, OnMemberJoined and
 * OnCacheSizeIncreased broadcast or send ExpandCacheSize and ResetExpandedCacheSize functions, and
 * each receiving node applies them through HandleExpandCacheSize and HandleResetExpandedCacheSize.
 * The shared state is the expanded flag, the expanded size and the target size. A reset after a
 * join runs as a delayed background task, and a later departure can cancel it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config;

#nullable enable

namespace Alachisoft.NCache.Caching.Topologies.Persistence
{
	internal class CacheSizeExpansionObserver : ISizeExpansionObserver, ICacheSizeExpansionObserver
	{
		private CacheBase _cache;
		private ClusterService _cluster;
		private IDistributionManager _distributionManager;
		private object _lock = new object();
		/// <summary>
		/// long.MinValue marks that no size is expanded; the value is read and written through
		/// Interlocked so the 64-bit value is never torn.
		/// </summary>
		private long _expandedCacheSize = long.MinValue;
		/// <summary>
		/// Total size the remaining members must hold, computed as (members + 1) × configured size
		/// when expansion is requested; later membership changes compare members × configured size
		/// against it.
		/// </summary>
		private long _targetSizeToCompensate = long.MinValue;
		private bool _isCacheSizeExpanded;
		private ILogger _logger;
		/// <summary>
		/// Separate from _lock, so the reset-request flag and the expanded flag are guarded
		/// independently.
		/// </summary>
		private object _resetLock = new object();
		private bool _isResetRequested;

		/// <summary>
		/// Created for each scheduled reset. OnMemberLeft cancels it, and ResetSizeOnNodeJoin polls
		/// it because the token only stops a task that has not started yet.
		/// </summary>
		private CancellationTokenSource? _resetTaskCancellation;

		private ISet<IPAddress> _configuredServers;
		public bool IsCacheSizeExpanded
		{
			get
			{
				lock (_lock)
				{
					return _isCacheSizeExpanded;
				}
			}
			private set
			{
				lock (_lock)
				{
					_isCacheSizeExpanded = value;
				}
			}
		}

		public bool IsResetSizeRequested
		{
			get
			{
				lock (_resetLock)
				{
					return _isResetRequested;
				}
			}
			private set
			{
				lock (_resetLock)
				{
					_isResetRequested = value;
				}
			}
		}

		public long ExpandedCacheSize => Interlocked.Read(ref _expandedCacheSize);

		public CacheSizeExpansionObserver(CacheBase cache, ClusterService cluster, IDistributionManager distributionManager, ILogger logger)
		{
			_cache = cache;
			_cluster = cluster;
			_distributionManager = distributionManager;
			_configuredServers = ConfigHelper.GetServerListFromConfig(cache.Name);
			_logger = logger;
		}

		public void OnMemberJoined(Address address, NodeIdentity nodeInfo)
		{
			if (!_cluster.IsCoordinator) return;

			if (IsResetSizeRequested) return;

			if (!IsCacheSizeExpanded) return;

			if (_logger != null && _logger.IsInfoEnabled)
				_logger?.Info($"{nameof(CacheSizeExpansionObserver)}.{nameof(OnMemberJoined)}()", $"Reset expanded cache size");


			// Example: target 3000 and configured size 1000; once three members are present, 3 ×
			// 1000 = 3000 ≥ 3000, so a delayed reset is scheduled; with two members the joiner
			// instead receives the current expanded size.
			if ((_distributionManager.Members.Count *
			     _cache.ConfiguredCacheSize) >= Interlocked.Read(ref _targetSizeToCompensate))
			{
				// If new node is joining as mirror don't reset expanded cache size
				if (nodeInfo.IsStartedAsMirror) return;

				// Set before the task starts, so repeated joins return early instead of scheduling
				// more resets.
				IsResetSizeRequested = true;

				_resetTaskCancellation = new CancellationTokenSource();
				Task.Factory.StartNew(() => ResetSizeOnNodeJoin(), _resetTaskCancellation.Token);
			}
			else
			{
				// If required expand size on newly joined node.
				Task.Factory.StartNew(() => ExpandSizeOnNode(address,
					Interlocked.Read(ref _expandedCacheSize),
					Interlocked.Read(ref _targetSizeToCompensate)));
			}
		}

		public void OnMemberLeft(Address address, NodeIdentity nodeInfo)
		{
			if (!_cluster.IsCoordinator) return;

			// Do not request cache size expansion if member that left was a mirror node.
			if (nodeInfo.IsStartedAsMirror) return;

			// Do not request cache re-expansion if the local node came out of network partition.
			if (address.Equals(_cluster.LocalAddress)) return;

			// With fewer than two remaining members nothing is expanded; this also keeps the
			// divisor in ExpandCacheSize at two or more.
			if (_distributionManager.Members.Count < 2) return;

			// A departure undoes any pending reset: the delayed task is cancelled and the flag
			// cleared before sizes are expanded again.
			if (IsResetSizeRequested)
			{
				_resetTaskCancellation?.Cancel();
				IsResetSizeRequested = false;
			}

			if (IsCacheSizeExpanded)
			{
				// Already expanded: the stored sizes are rebroadcast rather than recomputed, and
				// nodes that are already expanded ignore them in HandleExpandCacheSize.
				ExpandSizeOnAllNodes(Interlocked.Read(ref _expandedCacheSize),
					Interlocked.Read(ref _targetSizeToCompensate));
			}
			else
			{
				if (_logger != null && _logger.IsInfoEnabled)
					_logger?.Info($"{nameof(CacheSizeExpansionObserver)}.{nameof(OnMemberLeft)}()",
						$"Request size expansion for cache.");
				ExpandCacheSize();
			}
		}


		public void OnCacheSizeIncreased()
		{
			if (!_cluster.IsCoordinator) return;

			if (IsResetSizeRequested) return;

			if (!IsCacheSizeExpanded) return;

			// Same threshold as in OnMemberJoined, but the reset is broadcast at once, without
			// waiting for state transfer to finish.
			if ((_distributionManager.Members.Count * _cache.ConfiguredCacheSize) >=
				Interlocked.Read(ref _targetSizeToCompensate))
			{
				ResetSizeOnAllNodes();
			}
		}


		private void ExpandCacheSize()
		{
			var clusterSize = 0;
			var configuredCount = _configuredServers.Count;
			var distributionManagerCount = _distributionManager.Members.Count;

			// clusterSize is the live member count, and expansion is skipped when two or more
			// configured servers are missing. Example: 4 configured and 2 live returns early; 3
			// configured and 2 live gives clusterSize 2.
			if (distributionManagerCount >= configuredCount)
			{
				clusterSize = distributionManagerCount;
			}
			else
			{
				if ((configuredCount - distributionManagerCount) > 1)
				{
					// Do not expand cache size on any node.
					return;
				}
				else
				{
					// This is a rare scenario and might not occur. Added for safety nets.
					// When Max tolerable node failure count (=1) nodes left the server, we expand cache size on single remaining node.
					clusterSize = distributionManagerCount;
				}
			}

			var configuredCacheSize = _cache.ConfiguredCacheSize;
			// Need to account for the failed node as a 1 because it's size is actually added to the clustersize
			var totalSizeToCompensate = ((clusterSize + 1) * configuredCacheSize);
			// The division is integer division, done before the conversion. Example: clusterSize 2
			// and configured 1000 give total 3000 and size 1500; adding the 10% margin gives
			// desiredExpandedSize Ceiling(1650) = 1650.
			var size = Convert.ToDouble(totalSizeToCompensate / clusterSize);
			var desiredExpandedSize = (long) Math.Ceiling(size + (size * 0.1));

			if (_logger != null && _logger.IsInfoEnabled)
				_logger?.Info($"{nameof(CacheSizeExpansionObserver)}.{nameof(ExpandCacheSize)}()",
					$"Request expansion of cache size to: {desiredExpandedSize}, send to all nodes");

			ExpandSizeOnAllNodes(desiredExpandedSize, totalSizeToCompensate);

			if (_logger != null && _logger.IsInfoEnabled)
				_logger?.Info($"{nameof(CacheSizeExpansionObserver)}.{nameof(ExpandCacheSize)}()",
					$"Cache size expanded to: {desiredExpandedSize} on all nodes.");
		}

		private void ResetSizeOnAllNodes()
		{
			if (_logger != null && _logger.IsInfoEnabled)
				_logger?.Info($"{nameof(CacheSizeExpansionObserver)}.ResetExpandedCacheSize()",
					"Request reseting of cache size, send to all nodes");

			var function = new Function((byte) OpCodes.ResetExpandedCacheSize, null, false);
			_cluster.Broadcast(function, 2, true, Priority.Normal);

			if (_logger != null && _logger.IsInfoEnabled)
				_logger?.Info($"{nameof(CacheSizeExpansionObserver)}.ResetExpandedCacheSize()",
					"Cache size reset on all nodes.");
		}

		private void ResetSizeOnNodeJoin()
		{
			// Waits 30 s first, then polls every 5 s until no state transfer is running.
			// Exceptions are logged and the poll repeats, and cancellation is checked on each
			// round and once more before the broadcast.
			Thread.Sleep(TimeSpan.FromSeconds(30));


			while (true)
			{
				try
				{
					if (_resetTaskCancellation != null &&
						_resetTaskCancellation.IsCancellationRequested)
					{
						return;
					}

					if (!_cache.IsClusterUnderStateTransfer())
					{
						break;
					}
				}
				catch (Exception e)
				{
					_logger?.Error($"{nameof(CacheSizeExpansionObserver)}.{nameof(ResetSizeOnNodeJoin)}()",
						e.ToString());
				}

				Thread.Sleep(TimeSpan.FromSeconds(5));
			}


			if (_resetTaskCancellation != null &&
				_resetTaskCancellation.IsCancellationRequested)
			{
				return;
			}

			ResetSizeOnAllNodes();
		}

		private void ExpandSizeOnAllNodes(long expandedSize, long targetSizeToCompensate)
		{
			var function = new Function((byte) OpCodes.ExpandCacheSize, new object[] {expandedSize, targetSizeToCompensate}, false);
			_cluster.Broadcast(function, 2, true, Priority.Normal);
		}

		/// <summary>
		/// Sends the expansion only to the joining node, so that it uses the same size the other
		/// nodes already hold.
		/// </summary>
		private void ExpandSizeOnNode(Address src, long expandedSize, long targetSizeToCompensate)
		{
			var function = new Function((byte) OpCodes.ExpandCacheSize, new object[] {expandedSize, targetSizeToCompensate}, false);
			_cluster.SendMessage(src, function, 2, true, Priority.Normal);
		}

		public void HandleExpandCacheSize(long expandedSize, long targetSizeToCompensate)
		{
			// Ignored when the size is negative, below the configured size, or already expanded,
			// so the first accepted expansion stands until a reset.
			if (expandedSize < 0) return;

			if (expandedSize < _cache.ConfiguredCacheSize) return;

			if (IsCacheSizeExpanded) return;

			Interlocked.Exchange(ref _expandedCacheSize, expandedSize);
			Interlocked.Exchange(ref _targetSizeToCompensate, targetSizeToCompensate);

			IsCacheSizeExpanded = true;
			_logger?.CriticalInfo($"{nameof(CacheSizeExpansionObserver)}.{nameof(HandleExpandCacheSize)}()",
				$"Cache size expanded to: {Interlocked.Read(ref _expandedCacheSize)} bytes.");

			var message = _cache.IsStartedAsMirror ? "(replica)" : string.Empty;
			AppUtil.LogEvent($"Size expanded to: {Interlocked.Read(ref _expandedCacheSize)} bytes for cache: {_cache.Name}{message}.",
				EventLogEntryType.Information);
		}

		public void HandleResetExpandedCacheSize()
		{
			if (IsCacheSizeExpanded)
			{
				// Restores the long.MinValue sentinel while _targetSizeToCompensate keeps its last
				// value; clearing the reset request lets a later join schedule a new reset.
				Interlocked.Exchange(ref _expandedCacheSize, long.MinValue);
				IsCacheSizeExpanded = false;
				IsResetSizeRequested = false;
				_logger?.CriticalInfo($"{nameof(CacheSizeExpansionObserver)}.{nameof(HandleResetExpandedCacheSize)}()",
					"Expanded cache size is reset.");
				var message = _cache.IsStartedAsMirror ? "(replica)" : string.Empty;
				AppUtil.LogEvent($"Expanded size reset for cache: {_cache.Name}{message}.", EventLogEntryType.Information);
			}
		}
	}
}
