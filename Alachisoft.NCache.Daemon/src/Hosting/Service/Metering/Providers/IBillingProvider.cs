/*
 * Abstracts a billing backend: BillingManager initializes it on start, keeps the returned context,
 * then meters each hour through it.
 */
using Alachisoft.NCache.Hosting.Service.Metering.Billing;

namespace Alachisoft.NCache.Hosting.Service.Metering.Providers
{
    public interface IBillingProvider
    {
        string Name { get; }
        BillingContext Initialize(BillingConfig config);

        MeterResult MeterHour(MeterContext ctx);
    }
}
