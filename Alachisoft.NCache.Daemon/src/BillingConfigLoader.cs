/*
 * Builds a BillingConfig, whose constructor reads the environment, and sets a five-minute meter
 * interval.
 */
using Alachisoft.NCache.Hosting.Service.Metering.Billing;
using System;

static class BillingConfigLoader
{
    public static BillingConfig Load()
    {
        return new BillingConfig
        {
            MeterInterval = TimeSpan.FromMinutes(5)
        };
    }
}
