using System;
using System.Globalization;

namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>UTC time stamps exchanged with the licensing service, as text in one fixed format.</summary>
    public static class CloudDateTimeHelper
    {
        private const string Format = "yyyy-MM-dd HH:mm:ss";

        public static string GetDateTimeUtcNowInString()
        {
            return DateTime.UtcNow.ToString(Format, CultureInfo.InvariantCulture);
        }

        public static DateTime ConvertToUtcDateTimeFormat(string utcDateTime)
        {
            return DateTime.ParseExact(utcDateTime, Format, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
    }
}
