using System;

namespace Alachisoft.NCache.Hosting.Service.Metering.Usage
{
    /// <summary>Internal wrapper over AWS MeterUsageRequest — keeps the SDK type out of core.</summary>
    internal class MeterUsageRequest
    {
        /// <summary>
        /// Carries the plan name, which is sent as the usage dimension.
        /// </summary>
        public string Dimension { get; internal set; }
        public int Quantity { get; internal set; }
        public DateTime TimestampUtc { get; internal set; }
        /// <summary>
        /// Not passed to the AWS request by AWSMarketplaceMetering; only the mock uses it for
        /// idempotency.
        /// </summary>
        public string ClientToken { get; internal set; }

        /// <summary>When true, call AWS MeterUsage with DryRun=true (entitlement probe without billing).</summary>
        public bool DryRun { get; internal set; }
        public string ProductCode { get; internal set; }
    }
}
