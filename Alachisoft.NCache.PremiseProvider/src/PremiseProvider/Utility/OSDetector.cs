using System.Net.NetworkInformation;
using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    /// <summary>
    /// Guesses a node's operating system from the time-to-live of its ping reply, for nodes
    /// whose service does not report it.
    /// </summary>
    public static class OSDetector
    {
        public static OSInfo DetectOS(string ip)
        {
            using (var ping = new Ping())
            {
                PingReply reply = ping.Send(ip, 2000);
                if (reply.Status != IPStatus.Success || reply.Options == null)
                    return OSInfo.Other;

                // Unix-like systems start at 64, Windows at 128.
                int ttl = reply.Options.Ttl;
                if (ttl <= 64) return OSInfo.LINUX;
                if (ttl <= 128) return OSInfo.Windows;
                return OSInfo.Other;
            }
        }
    }
}
