using System;
using Alachisoft.NCache.Common.Maintenance;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Config;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The bits of <see cref="ClusterService.ViewInstallationLatch"/>.</summary>
    internal static class ViewStatus
    {
        public const byte NONE = 1;
        public const byte COMPLETE = 2;
    }

    internal enum ViewInstallationStatus : byte
    {
        COMPLETED = ViewStatus.COMPLETE
    }

    internal static class ClusterStatus
    {
        public const byte ViewInstallationCompleted = ViewStatus.COMPLETE;
        public const byte BalanceDataLoad = 4;
    }

    /// <summary>The cluster's maintenance state and the latch calls wait on until a view is installed.</summary>
    internal partial class ClusterService
    {
        private readonly Latch _viewInstallationLatch = new Latch(ViewStatus.NONE);

        /// <summary>The member taken out of service for maintenance; null while none is.</summary>
        public MaintenanceInfo MaintenanceInfo { get; set; }

        /// <summary>Held while the cache takes a member that joined or left, and while the maps of a view are made.</summary>
        public readonly object MembershipMutex = new object();

        /// <summary>Raised after the cache has taken a member that joined (true), before it lets go of one that left (false).</summary>
        public event Action<Address, NodeIdentity, bool> ViewChanged;

        /// <summary>Raised when maintenance ends, so the tasks that served it let go of it.</summary>
        public event Action ReleaseMaintenanceResourcesEvent;

        /// <summary>COMPLETE once the members' map of buckets is installed and their state transfer started.</summary>
        public Latch ViewInstallationLatch => _viewInstallationLatch;

        /// <summary>Public address mapping clients are given with the map; null when the cache configures none.</summary>
        public ServerMapping ServerMapping { get; set; }

        public string localIp => LocalAddress.IpAddress.ToString();

        public bool IsClusterUnderMaintenance()
        {
            return MaintenanceInfo != null;
        }

        /// <summary>The data is where the installed map says: the view is complete.</summary>
        public void MarkClusterStateTransferCompleted()
        {
            _viewInstallationLatch.SetStatusBit(ViewStatus.COMPLETE, ViewStatus.NONE);
        }

        public void ExitMaintenance()
        {
            MaintenanceInfo = null;
            ReleaseMaintenanceResourcesEvent?.Invoke();
        }
    }
}
