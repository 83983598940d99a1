using System;
using dotnet_etcd;

namespace Alachisoft.NCache.Activate
{
    /// <summary>
    /// Activation state of a pod kept in the cluster's etcd (NCACHE_ETCD_ENDPOINT, e.g.
    /// http://etcd:2379), under the pod's name, so that a recreated pod can reuse its activation.
    /// </summary>
    class Kubernetes
    {
        private const string KeyPrefix = "/ncache/activation/";

        /// <summary>True inside a pod: the cluster sets KUBERNETES_SERVICE_HOST there.</summary>
        public bool IsRunningInKubernetes => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST"));

        public void SaveAuthcodeToETCD(string authCode) => Put("authcode", authCode);

        public void SaveEmailToETCD(string email) => Put("email", email);

        /// <summary>The stored authentication code; empty when none is stored.</summary>
        public string GetActivationInfoFromETCD() => Get("authcode");

        public string GetEmailFromETCD() => Get("email");

        public void RemoveAuthcodeFromETCD()
        {
            using (EtcdClient client = Connect())
                client.Delete(Key("authcode"));
        }

        private void Put(string name, string value)
        {
            using (EtcdClient client = Connect())
                client.Put(Key(name), value ?? string.Empty);
        }

        private string Get(string name)
        {
            using (EtcdClient client = Connect())
                return client.GetVal(Key(name)) ?? string.Empty;
        }

        private static string Key(string name) => KeyPrefix + Environment.MachineName + "/" + name;

        private static EtcdClient Connect()
        {
            string endpoint = Environment.GetEnvironmentVariable("NCACHE_ETCD_ENDPOINT");
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new InvalidOperationException("No etcd endpoint is set (NCACHE_ETCD_ENDPOINT).");
            return new EtcdClient(endpoint.Trim());
        }
    }
}
