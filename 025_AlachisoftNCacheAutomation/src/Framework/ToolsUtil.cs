using System;
using System.Net;
using Alachisoft.NCache.Automation.ToolsOutput;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>Helpers the tools share.</summary>
    public static class ToolsUtil
    {
        public static void PrintLogo(IOutputConsole output, bool printLogo, string toolName)
        {
            if (!printLogo) return;
            output.WriteLine("{0} Version {1}", toolName, typeof(ToolsUtil).Assembly.GetName().Version);
            output.WriteLine(string.Empty);
        }

        public static bool IsValidIP(string ip)
        {
            return IPAddress.TryParse(ip, out IPAddress address) && !IPAddress.Any.Equals(address) && !IPAddress.Broadcast.Equals(address);
        }

        public static string GetErrorDetail(Exception e)
        {
            return e.InnerException == null ? e.Message : e.Message + " " + e.InnerException.Message;
        }
    }
}
