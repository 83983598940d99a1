namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// One point of a dataset's refresh schedule, as parsed from its "day:week:hour:minute"
    /// expression: the time of day, and the day (weekday or day of month) and week of month.
    /// </summary>
    public class ScheduleExpression
    {
        public int Hours { get; set; }

        public int Minutes { get; set; }

        public string Days { get; set; }

        public string Week { get; set; }

        /// <summary>
        /// Whether the "day:week:hour:minute" expression (lists of numbers in the first two parts) can be
        /// scheduled with the option: an hour of 0-23 and a minute of 0-59, at least 1 for a refresh every
        /// few minutes; otherwise says why in <paramref name="errorMessage"/>.
        /// </summary>
        public static bool IsValidScheduleExpression(string expression, DatasetScheduleOption option, string dataset, out string errorMessage)
        {
            string[] parts = FormatScheduleExpression(expression, dataset).Split(':');
            bool valid = parts.Length == 4
                && System.Array.TrueForAll(parts, part => System.Array.TrueForAll(part.Split(','), value => uint.TryParse(value, out _)))
                && int.Parse(parts[2]) < 24 && int.Parse(parts[3]) < 60
                && (option != DatasetScheduleOption.EveryMinutes || int.Parse(parts[3]) > 0);
            errorMessage = valid ? string.Empty : "Schedule Expression: " + expression + " is invalid for dataset: " + dataset;
            return valid;
        }

        /// <summary>The expression as the refresher reads it: without blanks or the quotes a command line leaves on it.</summary>
        public static string FormatScheduleExpression(string expression, string dataset)
        {
            return string.Concat((expression ?? string.Empty).Split(' ', '\t', '"', '\'')).Trim();
        }
    }
}
