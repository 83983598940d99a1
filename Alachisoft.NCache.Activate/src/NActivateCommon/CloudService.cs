/*
 * Finds the cloud virtual machine details used for activation. It reads VirtualMachineInfo.json
 * from Tools/CloudActivator under the install directory when that file exists, and otherwise
 * queries the host from AppUtil.GetCloudHost through CloudInfoUtil. The logger passed in is kept
 * in a static field, so Logger returns whichever logger the latest call supplied.
 */
using System.IO;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Logging;
using Alachisoft.NCache.Common.Licensing.Request;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Alachisoft.NCache.StubDll.Util;

namespace Alachisoft.NCache.NActivateCommon
{
    public class CloudService
    {
        /// <summary>
        /// Static and overwritten on each fetch, so every instance shares the most recently
        /// supplied logger.
        /// </summary>
        static ILogger _logger = null;
        internal static ILogger Logger { get { return _logger; } }
        internal VirtualMachineInfo FetchCloudVirtualMachineInfo(ILogger logger)
        {
            VirtualMachineInfo vmInfo = null;
            string path = "";
            _logger = logger;
            bool linux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            if (linux)
            {
                path = Path.Combine(AppUtil.InstallDir, "Tools", "CloudActivator", "VirtualMachineInfo.json");
            }
            else
            {
                path = Path.Combine(AppUtil.InstallDir, "Tools", "CloudActivator", "VirtualMachineInfo.json");
            }

            // A local file takes precedence over the network call, and its JSON is deserialized
            // directly into VirtualMachineInfo.
            if (File.Exists(path))
            {
                using (StreamReader r = new StreamReader(path))
                {
                    string json = r.ReadToEnd();
                    vmInfo = JsonConvert.DeserializeObject<VirtualMachineInfo>(json);
                }
            }
            else
            {
                string activator_url = AppUtil.GetCloudHost();
                vmInfo = CloudInfoUtil.FetchCloudMachineInfo(activator_url, _logger);
            }
            return vmInfo;
        }
    }
}
