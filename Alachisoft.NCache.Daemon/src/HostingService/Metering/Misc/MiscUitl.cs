/*
 * Derives a per-hour idempotency token from machine identity and the hour. In Kubernetes, the
 * identity is the cluster, pod, namespace, environment and server plan; otherwise it is the host
 * name and its first DNS address. The same identity and hour give the same 32-character lowercase
 * hex token.
 */
using System;
using System.Text;
using Alachisoft.NCache.Hosting.Service.Metering.Billing;
using System.Security.Cryptography;


namespace Alachisoft.NCache.HostingService.Metering.Misc
{
    public static class MiscUitl
    {
        
        public static string  ClientToken(DateTime hour,BillingConfig _config)
        {
            var raw = GetMachineInfo(_config);

            // Minutes and seconds are dropped, so 14:05 and 14:55 on the same day give the same
            // token.
            raw += hour.ToString("yyyyMMddHH");

            using var sha = SHA256.Create();
            // Hashes with SHA-256 and keeps the first 32 hex characters, which is 128 bits.
            return BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes(raw))
            ).Replace("-", "")
            .Substring(0, 32)
            .ToLowerInvariant();
        }


        public static string GetMachineInfo(BillingConfig _config)
        {
            string raw = string.Empty;
            // A constructed BillingConfig always has KubernetesInfo, so the DNS branch is taken
            // only for a null config.
            if (_config != null && _config.KubernetesInfo != null)
            {
                raw =
              _config.KubernetesInfo.ClusterID + "|" +
              _config.KubernetesInfo.PodName + "|" +
              _config.KubernetesInfo.Namespace+ "|" +
              _config.KubernetesInfo.EnvironmentName + "|" +
              _config.ServerPlan + "|";
            }
            else
            {
                raw = System.Net.Dns.GetHostName() +
                 "|" + System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString() + "|";
            }
            
            return raw;
        }
    }
}
