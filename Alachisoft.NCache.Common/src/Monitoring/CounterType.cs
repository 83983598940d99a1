namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// How a published counter's value is read. Every counter is one of the first four kinds; the
    /// other names (the counter installers' and the SNMP agent's) stand for one of them. TIMER
    /// marks a counter whose kind is not known yet.
    /// </summary>
    public enum CounterType
    {
        Number = 0,
        Average = 1,
        RateOfCounter = 2,
        IntervalDataRate = 3,
        TIMER = 4,

        NumberOfItems64 = Number,
        Counter = Number,
        AverageTimer32 = Average,
        AverageCount64 = Average,
        RateOfCountsPerSecond = RateOfCounter,
        RateOfCountsPerSecond32 = RateOfCounter,
        RateOfCountsPerSecond64 = RateOfCounter,
        RateOfCountPerSecond32 = RateOfCounter,

        rawFraction = Number,
        rawRatio = Average,
        sampleFraction = RateOfCounter,
        sampleBase = IntervalDataRate
    }
}
