/*
 * Counter calculator that sums the values but caps the total at 100.
 */
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators
{
    class PercentageCounterCalculator : CounterCalculator
    {
        public PercentageCounterCalculator(string oid) : base(oid) { }
        public override float calculate(List<float> values)
        {
            float total = 0;
            foreach (float value in values)
            {
                // Stops at the first value that would push the total past 100: 60 then 50 gives
                // 110, so 100 is returned and any later values are ignored.
                if((total + value) > 100)
                {
                    total = 100; 
                    break;
                }

                total += value;
            }

            return total;
        }
    }
}
