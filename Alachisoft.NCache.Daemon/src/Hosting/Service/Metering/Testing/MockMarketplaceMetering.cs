/*
 * Stands in for AWS metering. It records every request and answers a repeated real call with the
 * same ClientToken with IdempotentDuplicate. Otherwise it returns the OnMeterUsage hook's answer
 * or a default result built from DefaultOutcome. Only non-dry-run Success results enter the
 * ledger, so failed calls and probes can be repeated with the same token and be evaluated again.
 * DefaultOutcome starts from NC_MOCK_METER_OUTCOME, but the environment can never make it a
 * billing outcome.
 */
using Alachisoft.NCache.Hosting.Service.Metering.MarketPlace;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Alachisoft.NCache.Hosting.Service.Metering.Testing
{
    internal sealed class MockMarketplaceMetering : IMarketplaceMetering
    {
        /// <summary>
        /// Holds every request, including dry runs and duplicates, in arrival order.
        /// </summary>
        public List<MeterUsageRequest> Calls { get; } = new List<MeterUsageRequest>();
        public MeterOutcome DefaultOutcome { get; set; } = ReadDefaultOutcomeFromEnv();

        public Func<MeterUsageRequest, MeterResult?>? OnMeterUsage { get; set; }

        private readonly ConcurrentDictionary<string, MeterResult> _idempotencyLedger
            = new ConcurrentDictionary<string, MeterResult>();

        public MeterResult MeterUsage(MeterUsageRequest meterUsageRequest)
        {
            if (meterUsageRequest == null) throw new ArgumentNullException(nameof(meterUsageRequest));
            Calls.Add(meterUsageRequest);

            // Idempotency: a repeat ClientToken returns IdempotentDuplicate and books nothing new.
            // DryRun calls are probes, never ledger-recorded.
            if (!meterUsageRequest.DryRun && _idempotencyLedger.TryGetValue(meterUsageRequest.ClientToken, out var prior))
            {
                // The duplicate copies the prior record id and IsSuccess, but its status is always
                // IdempotentDuplicate.
                return new MeterResult
                {
                    IsSuccess = prior.IsSuccess,
                    Status = MeterOutcome.IdempotentDuplicate,
                    MeteringRecordId = prior.MeteringRecordId,
                    Message = $"mock: duplicate ClientToken {meterUsageRequest.ClientToken}"
                };
            }

            // A hook that returns null, or no hook at all, falls back to the default result.
            MeterResult result = OnMeterUsage?.Invoke(meterUsageRequest) ?? DefaultResult();
            if (!meterUsageRequest.DryRun && result.Status == MeterOutcome.Success)
                _idempotencyLedger[meterUsageRequest.ClientToken] = result;
            return result;
        }

        /// <summary>
        /// Each default result gets a fresh id: "mock-" followed by 12 hex characters of a new
        /// GUID.
        /// </summary>
        private MeterResult DefaultResult() => new MeterResult
        {
            IsSuccess = DefaultOutcome == MeterOutcome.Success,
            Status = DefaultOutcome,
            MeteringRecordId = "mock-" + Guid.NewGuid().ToString("N").Substring(0, 12),
            Message = $"mock: {DefaultOutcome}"
        };

        /// <summary>
        /// A missing or unrecognised NC_MOCK_METER_OUTCOME value, or one that would bill, gives
        /// NotEntitled: only a caller's own DefaultOutcome or OnMeterUsage answers paid.
        /// </summary>
        private static MeterOutcome ReadDefaultOutcomeFromEnv()
        {
            var raw = Environment.GetEnvironmentVariable("NC_MOCK_METER_OUTCOME");
            // Example: "throttling" gives Throttling, while "success", "IdempotentDuplicate", an
            // empty value or "abc" all give NotEntitled.
            return string.IsNullOrEmpty(raw) || !Enum.TryParse<MeterOutcome>(raw, ignoreCase: true, out var o)
                || o == MeterOutcome.Success || o == MeterOutcome.IdempotentDuplicate
                ? MeterOutcome.NotEntitled : o;
        }
    }
}
