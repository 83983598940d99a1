/*
 * Reads this pod's identity and stores string values in ConfigMaps of its namespace through the
 * cluster API server over HTTPS. LoadKubernetesInfo fills the identity properties from environment
 * variables and the service-account namespace file. The metering methods also work without it,
 * because ConfigMapUrl reads that file itself while Namespace is null. Each request builds its own
 * HttpClient through Connect and blocks on the result. That client trusts only the service-account
 * CA and sends the service-account token.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Security;
using System.Text.Json.Nodes;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// The pod this service runs in and the ConfigMaps of its namespace, through the cluster's API
    /// server (KUBERNETES_SERVICE_HOST/PORT, the pod's service-account token and CA). Cluster,
    /// environment and deployment names come from NC_CLUSTER_ID, NC_ENVIRONMENT_NAME and
    /// NC_DEPLOYMENT_NAME.
    /// </summary>
    public class Kubernetes
    {
        private const string ServiceAccountPath = "/var/run/secrets/kubernetes.io/serviceaccount";

        /// <summary>
        /// True whenever the variable is set and non-empty; ConfigMapUrl takes the API host from
        /// the same variable.
        /// </summary>
        public bool IsRunningInKubernetes => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST"));

        public string ClusterID { get; private set; }
        public string PodName { get; private set; }
        public string Namespace { get; private set; }
        public string EnvironmentName { get; private set; }
        public string DeploymentName { get; private set; }

        public void LoadKubernetesInfo()
        {
            // Inside a container HOSTNAME holds the pod name; the machine name is used when it is
            // unset.
            PodName = Environment.GetEnvironmentVariable("HOSTNAME") ?? Environment.MachineName;
            // Throws when the service-account file is absent, as it is outside a pod.
            Namespace = File.ReadAllText(Path.Combine(ServiceAccountPath, "namespace")).Trim();
            ClusterID = Environment.GetEnvironmentVariable("NC_CLUSTER_ID");
            EnvironmentName = Environment.GetEnvironmentVariable("NC_ENVIRONMENT_NAME");
            DeploymentName = Environment.GetEnvironmentVariable("NC_DEPLOYMENT_NAME");
        }

        /// <summary>The value under key in the ConfigMap, or null when the map or the key is absent.</summary>
        public string GetMeteringValue(string configMapName, string key)
        {
            using (HttpClient client = Connect())
            using (HttpResponseMessage response = client.GetAsync(ConfigMapUrl(configMapName)).GetAwaiter().GetResult())
            {
                // A missing ConfigMap is not an error here; any other failure status throws from
                // EnsureSuccessStatusCode.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                JsonNode map = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // Null when the body, its data object or the key is missing.
                return map?["data"]?[key]?.GetValue<string>();
            }
        }

        /// <summary>Sets key in the ConfigMap, creating the map when it does not exist; false when the server refuses.</summary>
        public bool SaveMeteringValue(string configMapName, string key, string value)
        {
            JsonObject data = new JsonObject { [key] = value };
            using (HttpClient client = Connect())
            {
                // A JSON merge patch changes only the given key under data and leaves the map's
                // other keys as they are.
                var patch = new HttpRequestMessage(HttpMethod.Patch, ConfigMapUrl(configMapName))
                {
                    Content = new StringContent(new JsonObject { ["data"] = data }.ToJsonString(), Encoding.UTF8, "application/merge-patch+json")
                };
                using (HttpResponseMessage response = client.SendAsync(patch).GetAwaiter().GetResult())
                {
                    // Only a 404, meaning the map is absent, falls through to creation; any other
                    // status ends here with its success flag.
                    if (response.StatusCode != HttpStatusCode.NotFound) return response.IsSuccessStatusCode;
                }

                // data is reparsed into a new node because it already has a parent in the patch
                // body, and a System.Text.Json node can belong to only one parent.
                JsonObject map = new JsonObject
                {
                    ["apiVersion"] = "v1",
                    ["kind"] = "ConfigMap",
                    ["metadata"] = new JsonObject { ["name"] = configMapName },
                    ["data"] = JsonNode.Parse(data.ToJsonString())
                };
                // A null name gives the collection URL, where a POST creates the map; a failed
                // create returns false.
                using (HttpResponseMessage created = client.PostAsync(ConfigMapUrl(null),
                    new StringContent(map.ToJsonString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
                    return created.IsSuccessStatusCode;
            }
        }

        private string ConfigMapUrl(string name)
        {
            string ns = Namespace ?? File.ReadAllText(Path.Combine(ServiceAccountPath, "namespace")).Trim();
            return "https://" + Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST") + ":"
                + (Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_PORT") ?? "443")
                + "/api/v1/namespaces/" + ns + "/configmaps" + (name == null ? string.Empty : "/" + name);
        }

        private static HttpClient Connect()
        {
            // The CA file is loaded again for every client, so each call uses its current
            // contents.
            X509Certificate2 ca = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(ServiceAccountPath, "ca.crt"));
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                {
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(ca);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Chain errors are masked out and settled by building the chain against the
                    // service-account CA alone, with revocation checks off; a name mismatch or a
                    // missing certificate still fails.
                    return (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None && chain.Build(certificate);
                }
            };
            // Bounds each request, since callers wait on it synchronously.
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            // The token file is reread for every client, so each call sends its current contents.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                File.ReadAllText(Path.Combine(ServiceAccountPath, "token")).Trim());
            return client;
        }
    }
}
