using System.Collections.Generic;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>A VM's network interfaces, in the shape of the Azure instance metadata's "network" section.</summary>
    public class Network
    {
        [JsonProperty("interface")]
        public List<NetworkInterface> NetworkInterfaces { get; set; }
    }

    public class NetworkInterface
    {
        public Ipv4 ipv4 { get; set; }
        public string macAddress { get; set; }

        /// <summary>Security groups and VPC of an AWS interface; absent on Azure.</summary>
        public IEnumerable<string> SecurityGroupIds { get; set; }
        public IEnumerable<string> SecurityGroups { get; set; }
        public string VpcId { get; set; }
    }

    public class Ipv4
    {
        public List<IpAddress> ipAddress { get; set; }
        public List<Subnet> subnet { get; set; }
    }

    public class IpAddress
    {
        public string privateIpAddress { get; set; }
        public string publicIpAddress { get; set; }
    }

    public class Subnet
    {
        public string address { get; set; }
        public string prefix { get; set; }
    }
}
