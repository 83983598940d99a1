using System;

namespace Alachisoft.NCache.Licensing
{
    /// <summary>The activation's expiry as <see cref="LicenseManager.GetExpirationInfo"/> reads it; all defaults when neither an activation nor an evaluation is read.</summary>
    public class ExpirationInfo
    {
        public bool IsPerpatual { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int GracePeriod { get; set; }
        public bool IsServerOnly { get; set; }
        public bool IsTrial { get; set; }
        public bool IsCloudActivated { get; set; }
        public bool InEvaluation { get; set; }

        /// <summary>
        /// By UTC date, as the expiration message counts it: licensed through the expiry date, then in
        /// grace while the days since expiry are at most GracePeriod, then expired. Nothing read (no
        /// expiry date) is therefore expired.
        /// </summary>
        public ExpirationStatus ExpirationStatus
        {
            get
            {
                if (InEvaluation)
                    return ExpirationStatus.InEvaluation;
                if (IsPerpatual || DateTime.UtcNow.Date <= ExpirationDate.Date)
                    return ExpirationStatus.Licensed;
                if ((DateTime.UtcNow.Date - ExpirationDate.Date).Days <= GracePeriod)
                    return ExpirationStatus.InGracePeriod;
                return ExpirationStatus.Expired;
            }
        }
    }
}
