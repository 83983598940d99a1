namespace Alachisoft.NCache.Hosting.Service.Metering.Billing
{
    /// <summary>
    /// Run-time billing context produced by <see cref="IBillingProvider.Initialize"/> —
    /// the values every metering call re-uses.
    /// </summary>
    public sealed class BillingContext
    {
        public string ProductCode;
        public string Dimension;
        public int Quantity;
    }
}
