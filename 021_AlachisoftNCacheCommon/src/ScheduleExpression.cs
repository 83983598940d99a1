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
    }
}
