using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;

namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>
    /// This machine as a licence counts it: its name, cores, memory and up to four MAC addresses,
    /// read once. When they cannot be read, Error is set and activation does not start.
    /// </summary>
    public static class MachineInfo
    {
        private static readonly string[] s_macAddresses = new string[4] { "", "", "", "" };
        private static string s_staticMac;

        static MachineInfo()
        {
            try
            {
                ComputerName = Environment.MachineName;
                LogicalCores = Environment.ProcessorCount;
                PhysicalCores = ReadPhysicalCores();
                Memory = ReadMemoryInGB();
                int i = 0;
                foreach (string mac in ReadMacAddresses().Take(s_macAddresses.Length))
                    s_macAddresses[i++] = mac;
            }
            catch (Exception)
            {
                Error = true;
            }
        }

        /// <summary>Set by the /i switch: activation runs without the administrator check.</summary>
        public static bool IgnodeVM { get; set; }

        /// <summary>Set by the /log switch: activation data is only logged, to ActData.txt.</summary>
        public static bool CreateLog { get; set; }

        public static bool Error { get; private set; }
        public static string ComputerName { get; private set; }
        public static int LogicalCores { get; set; }
        public static int PhysicalCores { get; private set; }

        /// <summary>Whether cores are counted as logical (vCPU) rather than physical, as the activation sets it.</summary>
        public static bool VCPUBasedLicensing { get; set; }

        public static int GetTotalAvailableCores(bool vCPUBasedLicensing)
        {
            return vCPUBasedLicensing ? LogicalCores : PhysicalCores;
        }

        /// <summary>Server licences this machine needs: one per physical core.</summary>
        public static int Licenses => PhysicalCores;

        /// <summary>Physical memory in GB.</summary>
        public static decimal Memory { get; set; }

        /// <summary>Set when the process runs in a Kubernetes pod; its limits then stand for the machine's.</summary>
        public static bool IsKubernetes { get; set; }

        /// <summary>The MAC addresses an activation is bound to (hex digits, as the network stack gives them); empty entries unused.</summary>
        public static string[] MacAddresses => s_macAddresses;

        /// <summary>A MAC address given by hand (the /mac switch); it takes the first place.</summary>
        public static string StaticMac
        {
            get { return s_staticMac; }
            set
            {
                s_staticMac = value;
                s_macAddresses[0] = value ?? string.Empty;
            }
        }

        public static string ToXml()
        {
            var xml = new StringBuilder("<MachineInfo>");
            foreach (var field in Fields())
                xml.AppendFormat("<{0}>{1}</{0}>", field.Key, SecurityElement.Escape(field.Value));
            return xml.Append("</MachineInfo>").ToString();
        }

        public static string ToLinearText()
        {
            return string.Join(":", Fields().Select(f => f.Value).ToArray());
        }

        private static List<KeyValuePair<string, string>> Fields()
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("ComputerName", ComputerName ?? string.Empty),
                new KeyValuePair<string, string>("PhysicalCores", PhysicalCores.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("LogicalCores", LogicalCores.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("Licenses", Licenses.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("Memory", Memory.ToString(CultureInfo.InvariantCulture))
            };
            for (int i = 0; i < s_macAddresses.Length; i++)
                fields.Add(new KeyValuePair<string, string>("MacAddress" + (i + 1), s_macAddresses[i] ?? string.Empty));
            return fields;
        }

        /// <summary>Distinct (physical id, core id) pairs of /proc/cpuinfo; the logical count where that file does not tell.</summary>
        private static int ReadPhysicalCores()
        {
            const string cpuInfo = "/proc/cpuinfo";
            if (!File.Exists(cpuInfo))
                return LogicalCores;

            var cores = new HashSet<string>();
            string physicalId = "0";
            foreach (string line in File.ReadAllLines(cpuInfo))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name == "physical id") physicalId = value;
                else if (name == "core id") cores.Add(physicalId + "/" + value);
            }
            return cores.Count > 0 ? cores.Count : LogicalCores;
        }

        private static decimal ReadMemoryInGB()
        {
            const string memInfo = "/proc/meminfo";
            long bytes = 0;
            if (File.Exists(memInfo))
            {
                string line = File.ReadAllLines(memInfo).First(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
                bytes = long.Parse(line.Substring("MemTotal:".Length).Replace("kB", "").Trim(), CultureInfo.InvariantCulture) * 1024;
            }
#if !NETFRAMEWORK
            else
            {
                bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            }
#endif
            return Math.Round(bytes / (1024m * 1024m * 1024m), 2);
        }

        private static IEnumerable<string> ReadMacAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .Where(mac => mac.Length > 0);
        }
    }
}
