using Alachisoft.NCache.Hosting.Service.Metering.Usage;

namespace Alachisoft.NCache.Hosting.Service.Metering.Kubernetes
{
    /// <summary>
    /// data store interface for saving and reading the usage marker.
    /// </summary>
    public interface IUsageReportingStore
    {
        /// <summary>
        /// May return null when nothing is stored; the caller then starts fresh.
        /// </summary>
        UsageMarker Read(string storeName);
        /// <summary>
        /// The caller catches and logs any exception from this.
        /// </summary>
        void Write(string storeName, UsageMarker marker);
    }

}
