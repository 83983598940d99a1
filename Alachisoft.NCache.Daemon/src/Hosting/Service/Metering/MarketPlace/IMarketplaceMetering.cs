/*
 * Submits one metering request to the marketplace and returns the outcome as a meter result.
 */
using Alachisoft.NCache.Hosting.Service.Metering.Usage;

namespace Alachisoft.NCache.Hosting.Service.Metering.MarketPlace
{
    internal interface IMarketplaceMetering
    {
        MeterResult MeterUsage(MeterUsageRequest meterUsageRequest);
    }
}
