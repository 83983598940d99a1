/*
 * Counter calculator that sums all the given values; an empty list yields 0.
 */
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators
{
    class AdditiveCounterCalculator : CounterCalculator
    {
        public AdditiveCounterCalculator(string oid) : base(oid) { }
        public override float calculate(List<float> values)
        {
            float total = 0;
            foreach (float value in values)
                total += value;

            return total;
        }
    }
}
