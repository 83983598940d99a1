namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// How a loader dataset's refresh is scheduled. The tools name the options by their short
    /// names (DailyInterval, DailyTime, Weekly, Monthly), the refresher by the long ones; each
    /// short name is the same option as its long one.
    /// </summary>
    public enum DatasetScheduleOption
    {
        NONE,
        EveryMinutes,
        DailyAtSpecificTime,
        WeeklyAtSpecificTime,
        MonthlyAtSpecificTime,
        DailyInterval = EveryMinutes,
        DailyTime = DailyAtSpecificTime,
        Weekly = WeeklyAtSpecificTime,
        Monthly = MonthlyAtSpecificTime
    }
}
