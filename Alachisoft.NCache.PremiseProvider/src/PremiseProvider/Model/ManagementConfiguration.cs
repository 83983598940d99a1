namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class ManagementConfiguration
    {
        /// <summary>
        /// Gets the stats refresh interval in seconds. The value is capped at 10 seconds for lower and 60 seconds for upper bound calculations
        /// </summary>
        public static double GetPollTime()
        {
            if (StatusPollTime > 60)
                return 60;

            if (StatusPollTime < 10)
                return 10;

            return StatusPollTime;
        }

        public static double StatusPollTime { get; set; } = 60;
        /// <summary>
        /// This stays 0 until it is set.
        /// </summary>
        public static int NCacheTcpPort { get; set; }
    }
}
