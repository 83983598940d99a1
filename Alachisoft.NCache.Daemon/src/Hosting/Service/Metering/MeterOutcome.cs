namespace Alachisoft.NCache.Hosting.Service.Metering
{

    /// <summary>
    /// Outcome of metering a single hour with a billing provider.
    /// </summary>
    public enum MeterOutcome
    {
        //hour was successfully metered
        Success,

        // AWS (or equivalent) returned "already metered" for this hour — treated as done
        IdempotentDuplicate,

        //no entitlement found for the customer
        NotEntitled,

        /// <summary>
        /// The only outcome ReportHour retries within an hour.
        /// </summary>
        Transient,

        /// <summary>
        /// Not retried within ReportHour and not billed.
        /// </summary>
        Throttling ,

        /// <summary>
        /// Not retried; the hour stays unreported.
        /// </summary>
        Fatal
    }

}
