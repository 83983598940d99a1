// Stand-in for the AWSSDK.AWSMarketplaceMetering package, which no registry here serves, with the
// members the service's billing calls. There is no marketplace subscription on this machine, so every
// metering call answers as the service does for a customer without one: CustomerNotEntitledException.
// The region comes from AWS_REGION or AWS_DEFAULT_REGION, as the SDK's first fallback steps read it.
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.AWSMarketplaceMetering.Model;

namespace Amazon
{
    public sealed class RegionEndpoint
    {
        private RegionEndpoint(string systemName) { SystemName = systemName; }

        public string SystemName { get; }

        public static RegionEndpoint GetBySystemName(string systemName) => new RegionEndpoint(systemName);

        public override string ToString() => SystemName;
    }
}

namespace Amazon.Runtime
{
    public static class FallbackRegionFactory
    {
        /// <summary>The region the environment names, or null when it names none.</summary>
        public static RegionEndpoint GetRegionEndpoint()
        {
            string name = Environment.GetEnvironmentVariable("AWS_REGION");
            if (string.IsNullOrWhiteSpace(name)) name = Environment.GetEnvironmentVariable("AWS_DEFAULT_REGION");
            return string.IsNullOrWhiteSpace(name) ? null : RegionEndpoint.GetBySystemName(name.Trim());
        }
    }
}

namespace Amazon.AWSMarketplaceMetering
{
    public sealed class AmazonAWSMarketplaceMeteringClient : IDisposable
    {
        private readonly RegionEndpoint _region;

        public AmazonAWSMarketplaceMeteringClient(RegionEndpoint region) { _region = region; }

        /// <summary>Answers every request, probe or real, with CustomerNotEntitledException.</summary>
        public Task<MeterUsageResponse> MeterUsageAsync(MeterUsageRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return Task.FromException<MeterUsageResponse>(new CustomerNotEntitledException(
                "No marketplace subscription for product '" + request.ProductCode + "' in region '" + (_region?.SystemName ?? "(none)") + "'."));
        }

        public void Dispose() { }
    }
}

namespace Amazon.AWSMarketplaceMetering.Model
{
    public class MeterUsageRequest
    {
        public string ProductCode { get; set; }
        public string UsageDimension { get; set; }
        public int UsageQuantity { get; set; }
        public DateTime Timestamp { get; set; }
        public bool DryRun { get; set; }
    }

    public class MeterUsageResponse
    {
        public string MeteringRecordId { get; set; }
    }

    public class ThrottlingException : Exception
    {
        public ThrottlingException(string message) : base(message) { }
    }

    public class CustomerNotEntitledException : Exception
    {
        public CustomerNotEntitledException(string message) : base(message) { }
    }
}
