/*
 * Persists the usage marker in Kubernetes metering storage under a key built from the cluster,
 * deployment, environment and pod, so each pod keeps its own entry inside the named store. Write
 * serializes the marker to JSON, encrypts it and saves it, and it turns any failure into
 * InvalidOperationException. Read reverses those steps and returns null when nothing is stored or
 * when decryption or parsing fails.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;
using System;
using System.Text.Json;

namespace Alachisoft.NCache.Hosting.Service.Metering.Kubernetes
{
    /// <summary>
    /// Kubernetes-native implementation of <see cref="IUsageReportingStore"/>.
    /// </summary>
    internal sealed class K8sUsageReportStore : IUsageReportingStore
    {
        private readonly Common.Kubernetes _kubernetesServer;

        /// <summary>
        /// Loads the pod details only when running in Kubernetes; outside Kubernetes, every key
        /// part falls back to "unknown".
        /// </summary>
        public K8sUsageReportStore()
        {
            _kubernetesServer = new Common.Kubernetes();
            if (_kubernetesServer.IsRunningInKubernetes)
            {
                _kubernetesServer.LoadKubernetesInfo();
            }
        }

        /// <summary>
        /// Reuses an already loaded instance, as the factory does with
        /// BillingConfig.KubernetesInfo, so nothing is loaded twice.
        /// </summary>
        public K8sUsageReportStore(Common.Kubernetes kubernetes)
        {
            _kubernetesServer = kubernetes;
        }

        private string ResolveTargetKey()
        {
            string clusterId = _kubernetesServer.ClusterID ?? "unknown";
            string deployment = _kubernetesServer.DeploymentName ?? "unknown";
            string environment = _kubernetesServer.EnvironmentName ?? "unknown";
            string pod = _kubernetesServer.PodName ?? "unknown";
            // Example: cluster "c1", deployment "web", environment "prod" and pod "p0" give
            // "c1_web_prod_p0_hourly_usage"; each null part becomes "unknown".
            return $"{clusterId}_{deployment}_{environment}_{pod}_hourly_usage";
        }

        public UsageMarker Read(string storeName)
        {
            string key = ResolveTargetKey();
            string encryptedBlob = _kubernetesServer.GetMeteringValue(storeName, key);

            if (string.IsNullOrEmpty(encryptedBlob))
                return null;

            try
            {
                string decryptedJson = EncryptionUtil.DecryptKey(encryptedBlob, false);

                if (string.IsNullOrEmpty(decryptedJson))
                    return null;

                return JsonSerializer.Deserialize<UsageMarker>(decryptedJson);
            }
            catch
            { 
                // Any decryption or deserialization error is treated as "no marker", so a corrupt
                // entry reads the same as an empty one.
                return null; 
            }
        }

        public void Write(string storeName, UsageMarker marker)
        {
            if (marker == null)
                return;

            string key = ResolveTargetKey();

            try
            {
                string json = JsonSerializer.Serialize(marker);

                string encryptBlob = EncryptionUtil.EncryptKey(json, false);

                // A false return is thrown here and then wrapped by the catch below, so callers
                // see the outer message with this one as the inner exception.
                if (!_kubernetesServer.SaveMeteringValue(storeName, key, encryptBlob))
                {
                    throw new InvalidOperationException($"Failed to write metering usage marker to ConfigMap: {storeName}");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Error processing encrypted write sequence for ConfigMap: {storeName}", ex);
            }
        }
    }
}
