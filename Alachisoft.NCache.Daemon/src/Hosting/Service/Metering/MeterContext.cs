using System;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;
using Alachisoft.NCache.Hosting.Service.Metering.Billing;

namespace Alachisoft.NCache.Hosting.Service.Metering
{
    /// <summary>
    /// Input for one MeterHour call. ClientToken is expected to stay the same for the same hour so
    /// that a retry is taken as a duplicate.
    /// </summary>
    public sealed class MeterContext
    {
        /// <summary>Per-deployment billing context.</summary>
        public BillingContext Billing;

        /// <summary>The hour to meter, in UTC.</summary>
        public DateTime HourUtc;

        public string ClientToken;

        /// <summary>The last successful marker from state.</summary>
        public UsageMarker LastMarker;
    }

    /// <summary>Result of one <see cref="IBillingProvider.MeterHour"/> call for a single hour.</summary>
    public sealed class MeterResult
    {
        public bool IsSuccess { get; internal set; }
        /// <summary>
        /// Defaults to the time the object is created; the provider's helper sets it to the metered
        /// hour.
        /// </summary>
        public DateTime HourUtc { get; internal set; } = DateTime.UtcNow;

        /// <summary>AWS MeteringRecordId.</summary>
        public string? MeteringRecordId;

        public MeterOutcome Status;

        public string Message;
    }
}
