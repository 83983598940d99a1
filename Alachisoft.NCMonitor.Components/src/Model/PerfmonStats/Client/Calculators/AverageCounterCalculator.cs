/*
 * Counter calculator that returns the arithmetic mean of the given values.
 */
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators
{
    class AverageCounterCalculator : CounterCalculator
    {
        public AverageCounterCalculator(string oid) : base(oid) { }

        public override float calculate(List<float> values)
        {
            float total = 0;
            foreach (float value in values)
                total += value;

            // Float division, so an empty list gives 0/0, which is NaN rather than an exception.
            return total/values.Count;
        }
    }
}
