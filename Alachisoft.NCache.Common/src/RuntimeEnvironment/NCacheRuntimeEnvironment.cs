using System;
using System.Diagnostics;
using System.IO;

namespace Alachisoft.NCache.Common.RuntimeEnvironment
{
    /// <summary>
    /// Builds the process start information for the bridge and loader daemons, which run from the
    /// install folder's bin/service directory under the same .NET host as this process.
    /// </summary>
    public class NCacheRuntimeEnvironment
    {
        public static NCacheRuntimeEnvironment GetEnvironment { get; } = new NCacheRuntimeEnvironment();

        public ProcessStartInfo GetBridgeServiceProcessInfo(RuntimeOption option)
            => DaemonProcessInfo("Alachisoft.NCache.BridgeDaemon.dll", option);

        public ProcessStartInfo GetLoaderServiceProcessInfo(RuntimeOption option)
            => DaemonProcessInfo("Alachisoft.NCache.LoaderDaemon.dll", option);

        private static ProcessStartInfo DaemonProcessInfo(string assembly, RuntimeOption option)
        {
            string directory = Path.Combine(AppUtil.InstallDir, "bin", "service");
            // The daemon assembly needs the dotnet host; an app host of this process cannot run it.
            string host = Environment.ProcessPath;
            if (host == null || !string.Equals(Path.GetFileNameWithoutExtension(host), "dotnet", StringComparison.OrdinalIgnoreCase))
                host = "dotnet";
            var info = new ProcessStartInfo(host)
            {
                UseShellExecute = false,
                WorkingDirectory = directory
            };
            info.ArgumentList.Add(Path.Combine(directory, assembly));
            if (!string.IsNullOrEmpty(option?.Command)) info.ArgumentList.Add(option.Command);
            if (!string.IsNullOrEmpty(option?.Argument)) info.ArgumentList.Add(option.Argument);
            return info;
        }
    }
}
