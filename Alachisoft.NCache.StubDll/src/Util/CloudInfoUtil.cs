/*
 * Detects whether the host runs on Azure or AWS by querying each provider's instance metadata
 * through RemoteCloudWebService, trying Azure first. The result is a VirtualMachineInfo tagged
 * with cloud type and API version. Each fetch method swallows exceptions and returns null, and
 * that null is what moves detection on to the next provider. For AWS, EC2Metadata's network
 * interfaces are converted into the request model's Network. When neither provider answers, null
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Logging;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Util;
using Amazon.Runtime;
using Newtonsoft.Json;
using IpAddress = Alachisoft.NCache.Common.Licensing.Request.IpAddress;
using NetworkInterface = Alachisoft.NCache.Common.Licensing.Request.NetworkInterface;
using AwsNetworkInterface = Amazon.EC2.Util.NetworkInterface;

namespace Alachisoft.NCache.StubDll.Util
{
    public class CloudInfoUtil
    {
        /// <summary>
        /// Includes its own "api-version=" key, so it is appended right after "?" and also stored
        /// on the result.
        /// </summary>
        internal const string AZURE_API_VERSION = "api-version=2019-06-01";
        internal const string AWS_API_VERSION = "2020-10-27";

        /// <summary>
        /// host is only handed to RemoteCloudWebService; the metadata URLs are built from the
        /// provider constants.
        /// </summary>
        internal static VirtualMachineInfo FetchCloudMachineInfo(string host, ILogger logger)
        {
            string url = $"{Azure.AZURE_METADATA_SERVICE_URI_INSTANCE}?{AZURE_API_VERSION}";
            string awsUrl = $"{Amazon.AMAZON_INSTANCE_IDENTITY_DOCUMENT_URI}?{AWS_API_VERSION}";
            // A null here means the Azure query failed or threw, which is the sole sign that this
            // is not Azure.
            VirtualMachineInfo virtualMachineInfo = FetchAzureMachineInfo(host, logger, url);
            bool isAzureMachine = virtualMachineInfo != null;

            if (isAzureMachine == true)
            {
                // Parse does not tag the result, so cloud type and API version are set here.
                virtualMachineInfo.CloudType = CloudType.Azure;
                virtualMachineInfo.ApiVersion = AZURE_API_VERSION;
            }

            if (isAzureMachine == false)
            {
                VirtualMachineInfo cloudInfo = FetchAwsMachineInfo(host, logger, awsUrl);
                bool isAwsMachine = cloudInfo != null;

                if (isAwsMachine == true)
                {
                    if (logger != null) logger.Debug(cloudInfo.GetPostData());
                    // Unlike the fetch methods, this read is not inside a try, so a failure here
                    // propagates to the caller.
                    IEnumerable<AwsNetworkInterface> networkInterfaces = EC2Metadata.NetworkInterfaces;
                    cloudInfo.Network = ParseAwsNetworkInformation(networkInterfaces);
                    if (logger != null) logger.Debug(cloudInfo.GetPostData());
                    return cloudInfo;
                }
            }

            return virtualMachineInfo;
        }

        /// <summary>
        /// The default url differs from the one FetchCloudMachineInfo builds; that caller always
        /// passes its own.
        /// </summary>
        internal static VirtualMachineInfo FetchAzureMachineInfo(string host, ILogger logger = null, string url = "http://169.254.169.254/metadata/instance?api-version=2021-02-01")
        {
            try
            {
                RemoteCloudWebService remoteCloudService = new RemoteCloudWebService(host);
                AzureMetaDataServiceRequest response = remoteCloudService.AzureMetaServiceRequest(url, 2000);
                if (logger != null) logger.Debug("FetchAzureMachineInfo AzureMetaServiceRequest: " + response.GetPostData());
                VirtualMachineInfo virtualMachineInfo = VirtualMachineInfo.Parse(response);
                if (logger != null) logger.Debug("FetchAzureMachineInfo successfully: " + virtualMachineInfo.GetPostData());
                return virtualMachineInfo;
            }
            catch (Exception e)
            {
                // Errors are only logged at debug level; the null return is what callers act on.
                if (logger != null) logger.Debug(e.ToString());
                return null;
            }

        }

        internal static VirtualMachineInfo FetchAwsMachineInfo(string host, ILogger logger = null, string url = "http://169.254.169.254/2020-10-27/dynamic/instance-identity/document")
        {
            try
            {
                RemoteCloudWebService remoteCloudService = new RemoteCloudWebService(host);
                DynamicInstanceIdentityDocument response =
                    remoteCloudService.GetAwsMetaServiceInstanceIdentityRequest(url, 2000);

                if (logger != null) logger.Debug("FetchAwsMachineInfo DynamicInstanceIdentityDocument");

                // Fields are copied from the identity document, but AmiId is read separately from
                // EC2Metadata.
                VirtualMachineInfo virtualMachineInfo = new VirtualMachineInfo()
                {
                    ResourceId = response.ResourceId,
                    SizeName = response.VmSizeId,
                    SubscriptionId = response.SubscriptionId,
                    Location = response.region,
                    AmiId = EC2Metadata.AmiId,
                    ApiVersion = AWS_API_VERSION,
                    CloudType = CloudType.AWS
                };

                return virtualMachineInfo;
            }
            catch (Exception e)
            {
                if (logger != null) logger.Debug(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds one NetworkInterface per AWS interface, each with a single IPv4 subnet.
        /// </summary>
        private static Network ParseAwsNetworkInformation(IEnumerable<AwsNetworkInterface> networkInterfaces)
        {
            Network network = new Network();
            network.NetworkInterfaces = new List<NetworkInterface>();

            foreach (var nics in networkInterfaces)
            {
                NetworkInterface networkInterface = new NetworkInterface();
                List<IpAddress> ips = new List<IpAddress>();
                List<Subnet> subnets = new List<Subnet>();
                Subnet subnet;

                // Addresses are paired by index up to the shorter list; for example, two private
                // addresses and one public address yield one IpAddress. An interface with no
                // public address gets an empty list.
                for (int i = 0; i < nics.LocalIPv4s.Count() && i < nics.PublicIPv4s.Count(); i++)
                {
                    IpAddress ip = new IpAddress()
                    {
                        privateIpAddress = nics.LocalIPv4s.ElementAt(i),
                        publicIpAddress = nics.PublicIPv4s.ElementAt(i)
                    };
                    ips.Add(ip);
                }

                string[] cidrBlock = nics.SubnetIPv4CidrBlock.Split('/');
                subnet = new Subnet(){
                    address = cidrBlock[0],
                    prefix = cidrBlock[1]
                };
                subnets.Add(subnet);
                networkInterface.ipv4 = new Ipv4()
                {
                    ipAddress = ips,
                    subnet = subnets
                };
                // The AWS collections are assigned as they are rather than rebuilt into new lists.
                networkInterface.SecurityGroupIds = nics.SecurityGroupIds;
                networkInterface.VpcId = nics.VpcId;
                networkInterface.SecurityGroups = nics.SecurityGroups;

                network.NetworkInterfaces.Add(networkInterface);
            }

            return network;
        }
    }
}
