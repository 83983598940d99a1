/*
 * Holds one pod's progress record (startup time, last reported hour and last success time) and
 * converts it to and from a pipe-joined text form.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Alachisoft.NCache.Hosting.Service.Metering.Usage
{
    /// <summary>
    /// Durable progress record of the meter pipeline.
    /// </summary>
    public sealed class UsageMarker
    {
        /// <summary>
        /// (Pod name,Start up time,Last Hour Reported ,Success time) 
        /// </summary>
        public string PodName;
        public DateTime StartupTimeUtc;
        public DateTime LastReportedHourUtc;
        public DateTime LastSuccessUtc;

        /// <summary>
        /// Each time is written in the round-trip "o" format so that FromCustomString can parse it
        /// back; a null pod name is written as "unknown".
        /// </summary>
        public override string ToString()
        {
            var delimiter = "|";
            var parts = new[]
            {
                PodName ?? "unknown",
                StartupTimeUtc.ToString("o"),
                LastReportedHourUtc.ToString("o"),
                LastSuccessUtc.ToString("o")
            };
            return string.Join(delimiter, parts);
        }

        /// <summary>
        /// Returns null for blank input or for fewer than four parts, and ignores any extra parts.
        /// A pod name that contains "|" shifts the fields. An unparsable time throws
        /// FormatException rather than returning null. Times that carry an offset are converted to
        /// UTC.
        /// </summary>
        public static UsageMarker FromCustomString(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var parts = value.Split('|');
            if (parts.Length < 4) return null;
            return new UsageMarker
            {
                PodName = parts[0],
                StartupTimeUtc = DateTime.Parse(parts[1], null, DateTimeStyles.AdjustToUniversal),
                LastReportedHourUtc = DateTime.Parse(parts[2], null, DateTimeStyles.AdjustToUniversal),
                LastSuccessUtc = DateTime.Parse(parts[3], null, DateTimeStyles.AdjustToUniversal)
            };
        }
       
    }
}
