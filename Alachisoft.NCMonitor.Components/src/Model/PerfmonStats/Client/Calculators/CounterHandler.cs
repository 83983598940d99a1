/*
 * Picks how a client counter's readings are combined, based only on its OID: nine listed OIDs get
 * an additive calculator and two get a percentage calculator. Every other OID, including an
 * unknown or null one, falls through to an average calculator. Each call returns a new instance
 * built with that OID.
 */
namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators
{
    public static class CounterHandler
    {
        public static ICounterCalculator GetCounter(string oid)
        {
            if (oid == "1.3.6.1.4.1.12.1.2.3" ||
                oid == "1.3.6.1.4.1.12.1.2.4" ||
                oid == "1.3.6.1.4.1.12.1.2.5" ||
                oid == "1.3.6.1.4.1.12.1.2.6" ||
                oid == "1.3.6.1.4.1.12.1.2.7" ||
                oid == "1.3.6.1.4.1.12.1.2.8" ||
                oid == "1.3.6.1.4.1.12.1.2.9" ||
                oid == "1.3.6.1.4.1.12.1.2.10" ||
                oid == "1.3.6.1.4.1.12.1.2.1" 
                )
            {
                return new AdditiveCounterCalculator(oid);
            }
            //Counters of Percentage
            else if (oid == "1.3.6.1.4.1.12.1.2.0" ||
                oid == "1.3.6.1.4.1.12.1.2.2" 
                )
            {
                return new PercentageCounterCalculator(oid);
            }

            return new AverageCounterCalculator(oid);
        }
    }
}
