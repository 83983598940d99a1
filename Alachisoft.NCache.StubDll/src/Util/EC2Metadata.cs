// Stand-in for Amazon.EC2.Util.EC2Metadata of the AWS SDK's v3 EC2 package (not served): hands on
// to AWSSDK.Core's EC2InstanceMetadata, which takes its address from AWS_EC2_METADATA_SERVICE_ENDPOINT.
using System.Collections.Generic;
using System.Linq;
using Amazon.Util;

namespace Amazon.EC2.Util
{
    internal static class EC2Metadata
    {
        public static string AmiId => EC2InstanceMetadata.AmiId;

        public static IEnumerable<NetworkInterface> NetworkInterfaces =>
            EC2InstanceMetadata.NetworkInterfaces.Select(nic => new NetworkInterface(nic.MacAddress)).ToList();
    }

    /// <summary>One of the instance's network interfaces, read by its MAC address.</summary>
    internal class NetworkInterface : NetworkInterfaceMetadata
    {
        public NetworkInterface(string macAddress) : base(macAddress)
        {
        }
    }
}
