/*
 * Chooses the marker store. Inside Kubernetes it uses the Kubernetes store, sharing the config's
 * Kubernetes info. Otherwise, including for a null config, it uses the host-file store.
 */
namespace Alachisoft.NCache.HostingService.Metering.Misc
{
    using Alachisoft.NCache.Hosting.Service.Metering.Billing;
    using Alachisoft.NCache.Hosting.Service.Metering.Kubernetes;
    using Alachisoft.NCache.Hosting.Service.Metering.Usage;

    public class UsageReportStoreProviderFactory
    {
        public static IUsageReportingStore Create(BillingConfig config)
        {
            if (config != null && config.KubernetesInfo != null && config.KubernetesInfo!.IsRunningInKubernetes)
            {
                return new K8sUsageReportStore(config.KubernetesInfo);
            }
            else
            {
                return new NCacheUsageReportStore();
            }
        }
    }
}
