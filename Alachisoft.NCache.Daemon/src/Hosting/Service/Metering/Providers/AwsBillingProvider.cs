/*
 * Implements the billing provider on top of an IMarketplaceMetering. Initialize probes entitlement
 * with a dry run and builds the BillingContext. MeterHour sends the real record for one hour and
 * maps the outcome to a MeterResult. Initialize must run first, because MeterHour reads the
 * product code, dimension and quantity from the context it returned. The Metering field is
 * internal and assignable, so a mock can replace the AWS client before either call.
 */
using Alachisoft.NCache.Hosting.Service.Metering.Billing;
using Alachisoft.NCache.HostingService.Metering.Exceptions;
using Alachisoft.NCache.Hosting.Service.Metering.MarketPlace;
using Alachisoft.NCache.HostingService.Metering.Misc;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;
using System;

namespace Alachisoft.NCache.Hosting.Service.Metering.Providers
{
    /// <summary>
    /// AWS Marketplace metering provider. Maps the <see cref="IMarketplaceMetering"/> outcome to a <see cref="MeterResult"/>.
    /// </summary>
    public sealed class AwsBillingProvider : IBillingProvider
    {
        private static readonly string[] TrustedProductCodes = { "YOUR_PRODUCT_CODE", };

        internal IMarketplaceMetering Metering = new AWSMarketplaceMetering();
        public string Name => "aw";

        // Entitlement check with DryRun=true: nothing is billed.
        public BillingContext Initialize(BillingConfig config)
        {
            // The probe uses the current hour, floored, as its timestamp and a token derived from
            // the current time; with DryRun set, nothing is billed.
            var r = this.Metering.MeterUsage(new MeterUsageRequest
            {
                ProductCode = config.ProductCode,
                Dimension = config.ServerPlan,
                Quantity = config.Quantity,
                TimestampUtc = FloorHour(DateTime.UtcNow),
                ClientToken = MiscUitl.ClientToken(DateTime.UtcNow, config),
                DryRun = true
            });
            // Throttling at startup cannot confirm entitlement, but it lets startup proceed. Only
            // NotEntitled, Fatal or Transient stop startup.
            switch (r.Status)
            {
                case MeterOutcome.Success:
                case MeterOutcome.IdempotentDuplicate:
                case MeterOutcome.Throttling:
                    // ServerPlan becomes the usage dimension for every later MeterHour call.
                    return new BillingContext { ProductCode = config.ProductCode, Dimension = config.ServerPlan, Quantity = config.Quantity };
                case MeterOutcome.NotEntitled:
                    throw new BillingStartupException("CustomerNotEntitled at startup — no active subscription.");
                default:
                    throw new BillingStartupException("Entitlement DryRun failed: " + r.Message);
            }
        }

        /// <summary>
        /// ctx.HourUtc is sent as given, without flooring, and ctx.ClientToken is passed through;
        /// building both is the caller's job.
        /// </summary>
        public MeterResult MeterHour(MeterContext ctx)
        {
            var r = this.Metering.MeterUsage(new MeterUsageRequest
            {
                ProductCode = ctx.Billing.ProductCode,
                Dimension = ctx.Billing.Dimension,
                Quantity = ctx.Billing.Quantity,
                TimestampUtc = ctx.HourUtc,
                ClientToken = ctx.ClientToken,
                DryRun = false
            });

            switch (r.Status)
            {
                case MeterOutcome.Success: return R(ctx.HourUtc, MeterOutcome.Success, $"metered {ctx.HourUtc:o} id={r.MeteringRecordId}");
                case MeterOutcome.IdempotentDuplicate: return R(ctx.HourUtc, MeterOutcome.IdempotentDuplicate, $"duplicate for {ctx.HourUtc:o}");
                case MeterOutcome.NotEntitled: return R(ctx.HourUtc, MeterOutcome.NotEntitled, "CustomerNotEntitled post-start: " + r.Message);
                case MeterOutcome.Transient: return R(ctx.HourUtc, MeterOutcome.Transient, "transient: " + r.Message);
                // Throttling is folded into Transient, so callers see one outcome for both.
                case MeterOutcome.Throttling: return R(ctx.HourUtc, MeterOutcome.Transient, "throttled: " + r.Message);
                default: return R(ctx.HourUtc, MeterOutcome.Fatal, "fatal: " + r.Message);
            }
        }

        /// <summary>
        /// Status carries the outcome: R leaves IsSuccess at its default false and does not copy
        /// MeteringRecordId, which appears only in the success message.
        /// </summary>
        private static MeterResult R(DateTime h, MeterOutcome o, string m) => new MeterResult { HourUtc = h, Status = o, Message = m };
        /// <summary>
        /// Example: 14:37:22 becomes 14:00:00 on the same date, marked as UTC.
        /// </summary>
        private static DateTime FloorHour(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Utc);
    }
}
