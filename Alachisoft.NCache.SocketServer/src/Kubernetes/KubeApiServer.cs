/*
 * Detects whether the process runs in a Kubernetes pod on Windows and, if so, fills MachineInfo
 * with the pod's memory and logical core count. SetMachineInfo starts a background task that looks
 * for the service account directory, reads the namespace file and builds one shared KubeApiServer
 * for this pod. That instance then fetches the pod's JSON from the API server with the service
 * account token. The JSON is deserialized to PodV1 and its resources are copied into MachineInfo.
 * The TLS connection is accepted through ValidateServerCertificate.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Kubernetes;
using Newtonsoft.Json;
using LogLevel = Alachisoft.NCache.Client.LogLevel;


namespace Alachisoft.NCache.SocketServer.Kubernetes
{
    public class KubeApiServer
    {
        #region Variables
        private const string KUBERNETES_SERVICE_HOST = "kubernetes.default.svc.cluster.local";
        private const string KUBERNETES_PORT_443_TCP_PORT = "443";
        private static readonly string SERVICE_ACCOUNT_PATH = Path.Combine("C:\\", "var", "run", "secrets", "kubernetes.io", "serviceaccount");
        /// <summary>
        /// Created on the first detection and reused on later calls, so the namespace and hostname
        /// captured then stay fixed for the life of the process.
        /// </summary>
        private static KubeApiServer apiServer = null;
        private string _kubernetesServiceHost { get; set; }
        private string _kubernetesPort { get; set; }
        private string _hostname { get; set; }
        private string _namespace { get; set; }



        private string GetKubeServerUrl
        {
            get
            {
                return $"https://{_kubernetesServiceHost}:{_kubernetesPort}/api/v1/namespaces/{_namespace}/pods/{_hostname}";
            }
        }

        /// <summary>
        /// The token file is read on every access, so a rotated token is used by the next request;
        /// a missing file throws inside SetMachineInfoPodResources' try block and is logged there.
        /// </summary>
        private string GetKubeServerToken
        {
            get
            {
                return File.ReadAllText(Path.Combine(SERVICE_ACCOUNT_PATH, "token"));
            }
        }

        #endregion Variables


        #region Static Member Functions


        #region Public Member Functions

        /// <summary>
        /// Returns at once, and the lookup only runs on Windows, so on other platforms MachineInfo
        /// is left as it was. This catch covers only starting the task; failures inside the task
        /// are handled by SetMachineInfoPodResources.
        /// </summary>
        public static void SetMachineInfo(NCacheLogger Logger)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Task.Factory.StartNew(delegate ()
                    {
                        SetMachineInfoPodResources(Logger);
                    });
                }
            }
            catch(Exception ex)
            {
                LogInformtion(Logger, LogLevel.Error, $"Error occured while setting the machine information.\n {ex}");
            }
        }

        #endregion
        #region Private Member Functions

        private static void SetMachineInfoPodResources(NCacheLogger Logger)
        {
            string k8NameSpace = null;
            try
            {
                // Without the service account directory the process is treated as not being in a
                // pod, and MachineInfo is not touched.
                if (!Directory.Exists(SERVICE_ACCOUNT_PATH)) return;

                string namespacePath = Path.Combine(SERVICE_ACCOUNT_PATH, "namespace");
                if (File.Exists(namespacePath))
                    k8NameSpace = File.ReadAllText(namespacePath);
            }
            catch (Exception e)
            {
                LogInformtion(Logger, LogLevel.Error, $"Error occured while reading namespace file.\n {e}");
                return;
            }


            try
            {
                LogInformtion(Logger, LogLevel.Info, $"Kubernetes environment detected. Fetching NCache POD information from the KubeApi Server.");
                // Set before the request. The catch below clears it if any later step throws, but
                // an empty response or a null pod leaves it true with Memory and LogicalCores
                // unchanged.
                MachineInfo.IsKubernetes = true;
                if (apiServer == null)
                {
                    // The hostname is lowercased because pod names are lowercase, while
                    // Environment.MachineName on Windows can be uppercase.
                    apiServer = new KubeApiServer { _kubernetesServiceHost = KUBERNETES_SERVICE_HOST
                        , _kubernetesPort = KUBERNETES_PORT_443_TCP_PORT
                        , _hostname = Environment.MachineName.ToLower()
                        , _namespace = k8NameSpace};
                }


                string json = apiServer.GetPodInfoJson();

                if (!string.IsNullOrEmpty(json))
                {
                    var pod = JsonConvert.DeserializeObject<PodV1>(json);
                    if (pod != null)
                    {
                        PodResources podResources = pod.GetPodResources();
                        MachineInfo.Memory = podResources.Memory;
                        MachineInfo.LogicalCores = Convert.ToInt32(podResources.LogicalProcessors);
                    }
                }
            }
            catch(Exception e)
            {
                MachineInfo.IsKubernetes = false;
                LogInformtion(Logger, LogLevel.Error, $"Error occured while fetching information from KubeApi server.\n {e}");
            }
        }


        /// <summary>
        /// Blocks on the async request, which is acceptable here because it runs on the background
        /// task. Wait wraps any failure in an AggregateException that the caller's catch logs.
        /// </summary>
        private string GetPodInfoJson()
        {
            string url = GetKubeServerUrl;
            string authToken = GetKubeServerToken;
            var task = GetHttpInsecureResponseAsync(url , authToken);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Returns null for a non-success status, which the caller treats as no data. Each call
        /// creates and disposes its own handler and client.
        /// </summary>
        private async Task<string> GetHttpInsecureResponseAsync(string url, string authToken = null)
        {
            string resp = null;
            using (HttpClientHandler ch = new HttpClientHandler())
            {
                // Only the certificate and policy errors are passed on; the request message and
                // the default chain are not used.
                ch.ServerCertificateCustomValidationCallback =
                (message, cert, chain, sslPolicyErrors) => { return ValidateServerCertificate(cert, sslPolicyErrors); };
                using (HttpClient hc = new HttpClient(ch))
                {
                    if (!string.IsNullOrEmpty(authToken))
                    {
                        hc.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                    }
                    HttpResponseMessage response = await hc.GetAsync(url);
                    HttpContent Content = response.Content;
                    if (response.IsSuccessStatusCode)
                    {
                        Stream stream = await Content.ReadAsStreamAsync();
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            resp = await reader.ReadToEndAsync();
                        }
                    }
                }
            }
            return resp;
        }

        // Accepts the API server certificate when it chains to the cluster CA of the service account.
        private static bool ValidateServerCertificate(X509Certificate2 cert, SslPolicyErrors sslPolicyErrors)
        {
            // A name mismatch is always rejected, so only chain errors reach the cluster CA check
            // below.
            if (sslPolicyErrors == SslPolicyErrors.None) return true;
            if (cert == null || (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;

            string caPath = Path.Combine(SERVICE_ACCOUNT_PATH, "ca.crt");
            if (!File.Exists(caPath)) return false;

            using (X509Certificate2 clusterCa = new X509Certificate2(caPath))
            using (X509Chain customChain = new X509Chain())
            {
                // CustomRootTrust anchors the chain only on the ca.crt certificate, not the
                // machine store. Revocation is not checked, so building the chain needs no network
                // access.
                customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                customChain.ChainPolicy.CustomTrustStore.Add(clusterCa);
                customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return customChain.Build(cert);
            }
        }

        /// <summary>
        /// Writes only when a logger is given and the level is enabled; levels other than Info,
        /// Error and Debug are dropped.
        /// </summary>
        private static void LogInformtion(NCacheLogger Logger, LogLevel logLevel, string message)
        {
            if (Logger != null)
            {
                switch (logLevel)
                {
                    case LogLevel.Info:
                        if (Logger.IsInfoEnabled)
                            Logger.Info(message);
                        break;
                    case LogLevel.Error:
                        if (Logger.IsErrorEnabled)
                            Logger.Error(message);
                        break;
                    case LogLevel.Debug:
                        if (Logger.IsDebugEnabled)
                            Logger.Debug(message);
                        break;
                }
            }
        }

        #endregion Static Member Functions

        #endregion Public Member Functions
    }
}
